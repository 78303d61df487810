/*
 * Runs one AdApi or AdApiTest call chosen by the first argument and prints what it returns, as a
 * COM client would. The argument count is checked before any call. The hello path uses only
 * AdApiTest and returns before an AdApi is created. The other paths share one AdApi. Any unknown
 * command or wrong count prints usage and exits with 2.
 */
using System;
using AdApiCOM;

namespace AdApiCOM.Example
{
    /// <summary>
    /// Does what a COM caller of CreateObject("AdApiCOM.AdApi") does: creates AdApi and AdApiTest,
    /// calls them through IAdApi and IAdApiTest, and prints what each call returns.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // With no arguments the command is empty, matches no branch and ends in the usage
            // text.
            string command = args.Length > 0 ? args[0] : "";
            if (command == "hello" && args.Length == 1)
            {
                IAdApiTest test = new AdApiTest();
                Console.WriteLine(test.getHello());
                Console.WriteLine(test.getLong());
                IAdResult result = test.getResult();
                Console.WriteLine(result.getResultCode() + " " + result.getExtendedMessage());
                return 0;
            }
            IAdApi api = new AdApi();
            if (command == "find" && args.Length == 2)
            {
                Console.WriteLine(api.findResultsXml(args[1]));
            }
            else if ((command == "children" || command == "resolve") && (args.Length == 2 || args.Length == 4))
            {
                // Set on every listing, false for children and true for resolve, so the flag is
                // explicit for each call.
                api.setResolveReferences(command == "resolve");
                // Four arguments are DN, user and password and choose the authenticated listing;
                // two are the DN alone.
                Console.WriteLine(args.Length == 4 ? api.getChildItemsAuthenticatedXml(args[1], args[2], args[3]) : api.getChildItemsXml(args[1]));
            }
            else if (command == "auth" && args.Length == 4)
            {
                IAdResult result = api.isAuthenticated(args[1], args[2], args[3]);
                Console.WriteLine(result.getResultCode() + " " + result.getExtendedMessage());
            }
            else
            {
                // For example "find" without a filter has one argument, fails every test above and
                // lands here.
                Console.Error.WriteLine("usage: hello | find FILTER | children DN [USER PASSWORD] | resolve DN [USER PASSWORD] | auth USER PASSWORD DOMAIN");
                return 2;
            }
            return 0;
        }
    }
}
