// The phone program: hosts the app in Phone (the data file of the replacement server may be named
// on the command line), reads one command a line from standard input and prints the screen after
// each; the end of the input closes the app as quit does.
namespace Stubs
{
    using System;

    /// <summary>Starts the phone program.</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Phone phone = new Phone(args.Length > 0 ? args[0] : null);
            Console.Write(phone.Screen());
            while (!phone.Closed)
            {
                string command = Console.ReadLine() ?? "quit";
                Console.WriteLine("> " + command);
                Console.Write(phone.Do(command));
            }
        }
    }
}
