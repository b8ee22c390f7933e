using System;
using UnityEngine;

namespace BudgetWarfare.Example
{
    // Starts the game on the stand-in engine and reads a player's commands, one a line, until the
    // input ends or the game quits.
    public static class Program
    {
        public static void Main()
        {
            Host host = new Host(Console.Out);
            host.Start();
            string line;
            while (!Application.quitRequested && (line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                host.Execute(line);
            }
        }
    }
}
