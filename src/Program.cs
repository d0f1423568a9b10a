/*
 * Reads a client proxy source file passed as the first argument and writes beside it a class that
 * wraps the proxy's Begin/End asynchronous channel calls in blocking methods. The channel
 * interface and its base interface are located by regex, the base interface body is cut out, and
 * each Begin method found there is paired with its End method to emit one synchronous method. The
 * generated text is printed to the console, then saved as ASCII. Any failure along the way is
 * caught and printed instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace solbeBex.SyncWCFChannelGenerator
{
    class Program
    {
        static void Main(string[] args)
        {

            try
            {
                //arg[0] - полный путь к .cs файлу сгенерированного SvcUtil-ом
                var fullPathToCSFile = args[0];
                // A missing argument throws IndexOutOfRangeException here, which the catch below
                // prints.
                var csFileContent = File.ReadAllText(fullPathToCSFile);

                var regEx = new Regex("public interface (?<channelClassName>(w|.)+) : (?<baseInterfaceName>(w|.)+), System.ServiceModel.IClientChannel", RegexOptions.IgnoreCase);
                // If nothing matches, both groups yield empty strings, and the Substring at the
                // sync class name step then throws.
                var regExFoundChannelClassName = regEx.Match(csFileContent);

                var channelClassName = regExFoundChannelClassName.Groups["channelClassName"].Value;

                Console.WriteLine("Канал будет генерироваться из {0}", channelClassName);
                //Для интерфейса с методами уберам неймспейс
                var baseInterfaceName = regExFoundChannelClassName.Groups["baseInterfaceName"].Value;
                // A namespace-qualified base name such as "Ns.IService" becomes "IService", since
                // the declaration inside the file is searched without its namespace.
                var interfaceName = baseInterfaceName.Split('.').Last();
                Console.WriteLine("Методы буду искаться в {0}", interfaceName);

                // A missing declaration returns -1, making the next Substring throw.
                var startInterfaceIndex = csFileContent.IndexOf(" public interface " + interfaceName);
                var interfaceContent = csFileContent.Substring(startInterfaceIndex);
                // The interface text ends at the first '}' after its declaration, so the cut holds
                // only while no member contains a brace.
                var endInterfaceIndex = interfaceContent.IndexOf('}');
                interfaceContent = interfaceContent.Substring(0, endInterfaceIndex + 1);

                // The params group takes the rest of the line after the opening parenthesis,
                // including the callback, state and closing ");".
                var regExIAsyncService = new Regex("System.IAsyncResult (?<methodName>.+)\\((?<params>.+)", RegexOptions.IgnoreCase);
                Console.WriteLine("-------------------------------------");

                var resultClassContent = string.Empty;
                // For example, "IServiceChannel" becomes "IServiceSyncedChannel"; a name without
                // "Channel" makes Substring throw.
                var syncChannelClassName = channelClassName.Substring(0, channelClassName.LastIndexOf("Channel")) + "SyncedChannel";
                var newLine = Environment.NewLine;
                //Определим неймспейс
                var regExNSName = new Regex("namespace (?<nsName>.+)\\{");
                // The match needs the brace on the same line as the namespace keyword; the greedy
                // group can keep a brace, which Replace removes.
                var nsName = regExNSName.Match(csFileContent).Groups["nsName"].Value.Replace("{", string.Empty);

                resultClassContent += "using System.ServiceModel;\r\n" +
                                      "using System.ServiceModel.Channels;\r\n" +
                                      "namespace " + nsName + "{\r\n";

                resultClassContent += "public class " + syncChannelClassName + newLine + "{" + newLine;
                resultClassContent += "private " + channelClassName + " _asyncChannel;";
                // {0} is the channel interface and {1} the generated class name; doubled braces
                // produce literal braces in the output.
                resultClassContent += string.Format(newLine + "#region Constructors\r\n" +
                                                    "        public {1}(string endpointConfigurationName, EndpointAddress remoteAddress)\r\n" +
                                                    "        {{\r\n" +
                                                    "            var factory = new ChannelFactory<{0}>(endpointConfigurationName, remoteAddress);\r\n" +
                                                    "            CreateChannel(factory);\r\n" +
                                                    "        }}\r\n" +
                                                    "\r\n" +
                                                    "        public {1}(Binding binding, EndpointAddress rem)\r\n" +
                                                    "        {{\r\n" +
                                                    "            var factory = new ChannelFactory<{0}>(binding, rem);\r\n" +
                                                    "            CreateChannel(factory);\r\n" +
                                                    "        }}\r\n" +
                                                    "\r\n" +
                                                    "        public {1}(string endpointConfigurationName)\r\n" +
                                                    "        {{\r\n" +
                                                    "            var factory = new ChannelFactory<{0}>(endpointConfigurationName);\r\n" +
                                                    "            CreateChannel(factory);\r\n" +
                                                    "        }}\r\n" +
                                                    "\r\n" +
                                                    "        private void CreateChannel(ChannelFactory<{0}> factory)\r\n" +
                                                    "        {{\r\n" +
                                                    "            _asyncChannel = factory.CreateChannel();\r\n" +
                                                    "        }}\r\n" +
                                                    "\r\n" +
                                                    "        #endregion\r\n" +
                                                    "\r\n" +
                                                    "\r\n", channelClassName, syncChannelClassName);

                foreach (Match m in regExIAsyncService.Matches(interfaceContent))
                {
                    var methodName = m.Groups["methodName"].Value.Trim();
                    // For "System.IAsyncResult BeginGet(int id, System.AsyncCallback callback,
                    // object asyncState);" this leaves "int id,", and for a call with no own
                    // parameters it leaves an empty string.
                    var methodParams = m.Groups["params"].Value.Replace("System.AsyncCallback callback, object asyncState);", string.Empty).Trim();
                    // Removes the trailing comma, giving "int id" as the generated parameter list.
                    var procCallParams = methodParams.Trim(',');
                    // Dropping the five characters of "Begin" turns "BeginGet" into "Get". The
                    // return type is then the text before " EndGet(" on its line, such as
                    // "string".
                    var methodPureName = methodName.Substring(5);

                    //возвращаемый тип
                    var methReturnType = Regex.Match(interfaceContent, "(?<retTypeName>.+) End" + methodPureName + "\\(")
                        .Groups["retTypeName"].Value.Trim();

                    Console.WriteLine(methodName);
                    Console.WriteLine("Параметры: " + procCallParams);
                    Console.WriteLine("Возвращает:" + methReturnType);

                    //указываем что метод публичный
                    var syncMethodContent = "public";
                    // The generated method keeps the Begin parameters unchanged and calls the
                    // Begin method, storing the IAsyncResult as result.
                    syncMethodContent += " " + methReturnType + " " + methodPureName + "(" + procCallParams + ")\r\n" +
                                                                                          "{\r\n" +
                                                                                          "var result = _asyncChannel." + methodName + "(";
                    // Splitting "int id, string name" on commas yields " string name", whose last
                    // space-separated word "name" is forwarded; empty pieces from parameterless
                    // calls are skipped.
                    foreach (var param in procCallParams.Split(','))
                        //Для выбора только имени переменной например string x - выбираем только x
                        if (param != string.Empty)
                            syncMethodContent += param.Split(' ').Last() + ',';
                    // The two nulls fill the callback and asyncState arguments.
                    syncMethodContent += "null,null);\r\n";
                    if (methReturnType != "void")
                        syncMethodContent += "return ";
                    // Calling End with the stored result blocks until the asynchronous call
                    // finishes and returns its value.
                    syncMethodContent += "_asyncChannel.End" + methodPureName + "(result);\r\n" + "}\r\n";

                    resultClassContent += syncMethodContent;
                }

                // Closes the generated class and then the namespace.
                resultClassContent += "\r\n}\r\n}\r\n";

                Console.WriteLine(resultClassContent);
                Console.WriteLine("Готово");

                //Создаем файл рядом с .cs с таким же именем, с добавлением слова Synced
                //Например Subscriber.cs -> SubscriberSynced.cs

                var fi = new FileInfo(fullPathToCSFile);
                //Директория откуда открыли
                var currentDir = fi.DirectoryName;
                //Имя открытого файла без .cs плюс Synced
                var csFileName = fi.Name.Replace(".cs", string.Empty) + "Synced.cs";

                // For example, C:\proxy\Subscriber.cs gives C:\proxy\SubscriberSynced.cs; every
                // ".cs" in the name is removed, not only the extension.
                var newCSFile = Path.Combine(currentDir, csFileName);

                // FileMode.Create overwrites an existing output file.
                using (var fileStream = new FileStream(newCSFile, FileMode.Create))
                {
                    //Кодировка ASCII !, так как не работает WCF добавляет \xFEFF
                    var result = Encoding.ASCII.GetBytes(resultClassContent);
                    // GetBytes writes no byte order mark, and characters outside ASCII are stored
                    // as '?'.
                    fileStream.Write(result, 0, result.Length);
                }
            }
            catch (Exception exc)
            {
                // Any error is only printed, so the program still reaches the wait below.
                Console.WriteLine(exc);
            }
            // Keeps the console open until Enter is pressed, after success or failure.
            Console.ReadLine();
        }
    }
}
