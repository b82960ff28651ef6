// The phone program: hosts the app in Phone (the data file of the replacement server may be named
// on the command line), reads one command a line from standard input and prints the screen after each.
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
            string command;
            while (!phone.Closed && (command = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + command);
                Console.Write(phone.Do(command));
            }
        }
    }
}
