/*
 * Prints a banner and, when no arguments are given, a usage line before returning; otherwise it
 * passes all arguments to startScrappier, which treats the first as the program to run.
 */
using System;

namespace scrappier
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine("Scrappier V1.00 by Northwind Tooling Ltd.");
            Console.WriteLine("www.toolmaker.example");
            Console.WriteLine(new string('=', 80));
            if (args.Length == 0)
            {
                Console.WriteLine("scrappier <exe to run> <arguments>");
                return;
            }
            Scrappier scrappier = new Scrappier();
            scrappier.startScrappier(ref args);
        }
    }
}
