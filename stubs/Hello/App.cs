// Stand-in for the user's application that Startapp launches (the real one is the user's own program):
// it shows that it was started, with which arguments, and the version the updater saved.
using System;
using System.Configuration;

namespace Hello
{
    public class App
    {
        public void Start(string[] args)
        {
            Console.WriteLine("Hello.App started, arguments: {0}", string.Join(" ", args));
            Console.WriteLine("Hello.App version: {0}", ConfigurationManager.AppSettings["version"]);
        }
    }
}
