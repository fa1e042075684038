// Stand-in for the Android head / Xamarin.Forms Android platform: the phone as a console. Prints the screen, then reads
// one command a line from stdin and prints the screen after each; "quit" or end of input ends.
using System;

namespace PhoneHost
{
    public static class Program
    {
        public static void Main()
        {
            using (var phone = new Phone())
            {
                Console.WriteLine(phone.Run("show"));
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    if (line.Trim().Length == 0) continue;
                    Console.WriteLine("> " + line.Trim());
                    Console.WriteLine(phone.Run(line));
                }
            }
        }
    }
}
