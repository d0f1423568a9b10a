/*
 * Runs the generator's non-public static Main end to end through reflection, with the console
 * streams redirected. One test writes a file with a Begin/End async interface into a temp
 * directory and checks the synchronous wrapper generated beside it. The other calls Main with no
 * arguments and checks the printed error and that no file appears. Each test deletes its temp
 * directory in finally.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace solbeBex.SyncWCFChannelGenerator.Tests
{
    public class ProgramTests
    {
        // Запускает Main программы так же, как консоль: пустой ввод, чтобы Console.ReadLine вернулся сразу.
        private static string RunMain(params string[] args)
        {
            // The assembly is loaded by name, so the generator assembly must be resolvable from
            // the test's load context.
            var program = Assembly.Load("SyncWCFChannelGenerator").GetType("solbeBex.SyncWCFChannelGenerator.Program");
            var main = program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            var output = new StringWriter();
            var oldIn = Console.In;
            var oldOut = Console.Out;
            Console.SetIn(new StringReader(string.Empty));
            Console.SetOut(output);
            try
            {
                main.Invoke(null, new object[] { args });
            }
            finally
            {
                // Console streams are process-wide. Restoring them in finally stops a throwing
                // Main from leaving later tests writing into this StringWriter.
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
            return output.ToString();
        }

        [Fact]
        public void GeneratesSyncedChannelBesideInput()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                var input = Path.Combine(dir, "Orders.cs");
                File.WriteAllText(input,
                    "namespace Shop.Services {\n" +
                    "    public interface IOrders\n" +
                    "    {\n" +
                    "        System.IAsyncResult BeginGetOrder(int id, string region, System.AsyncCallback callback, object asyncState);\n" +
                    "        string EndGetOrder(System.IAsyncResult result);\n" +
                    "        System.IAsyncResult BeginPing(System.AsyncCallback callback, object asyncState);\n" +
                    "        void EndPing(System.IAsyncResult result);\n" +
                    "    }\n" +
                    "    public interface IOrdersChannel : Shop.Services.IOrders, System.ServiceModel.IClientChannel\n" +
                    "    {\n" +
                    "    }\n" +
                    "}\n");

                var printed = RunMain(input);

                // The output name is the input name with "Synced" inserted before the extension,
                // in the same directory: Orders.cs becomes OrdersSynced.cs.
                var synced = File.ReadAllText(Path.Combine(dir, "OrdersSynced.cs"));
                Assert.Contains("namespace Shop.Services", synced);
                Assert.Contains("public class IOrdersSyncedChannel", synced);
                // Each Begin/End pair becomes one method named without the prefix. The callback
                // and state parameters are dropped and passed as null,null, the arguments are
                // joined by commas without spaces, and lines end with CRLF.
                Assert.Contains("public string GetOrder(int id, string region)\r\n{\r\n" +
                                "var result = _asyncChannel.BeginGetOrder(id,region,null,null);\r\n" +
                                "return _asyncChannel.EndGetOrder(result);", synced);
                // A void End method produces a call with no return statement.
                Assert.Contains("public void Ping()\r\n{\r\n" +
                                "var result = _asyncChannel.BeginPing(null,null);\r\n" +
                                "_asyncChannel.EndPing(result);", synced);
                Assert.Contains("Готово", printed);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void MissingArgumentIsPrintedAndNoFileWritten()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var oldDir = Directory.GetCurrentDirectory();
            // Switching the working directory makes any file written with a relative path land in
            // the empty temp directory checked below.
            Directory.SetCurrentDirectory(dir);
            try
            {
                var printed = RunMain();

                // The exception from the missing first argument must appear in the console output
                // rather than escape from Invoke.
                Assert.Contains("IndexOutOfRangeException", printed);
                Assert.DoesNotContain("Готово", printed);
                Assert.Empty(Directory.GetFiles(dir));
            }
            finally
            {
                Directory.SetCurrentDirectory(oldDir);
                Directory.Delete(dir, true);
            }
        }
    }
}
