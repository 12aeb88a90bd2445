/*
 * Reads commands line by line from standard input and hands each to one Host built on the given
 * game folder. It echoes each line, then prints the output, or the exception's message so that a
 * bad command does not end the session. Exit code 2 means no folder was given.
 */
using System;
using KCMDeckBuilder.Example;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <game-folder>");
    return 2;
}
using var host = new Host(args[0]);
Console.WriteLine("Ascension menu on the starter-deck screen. Commands: screen, click X Y, rclick X Y, move X Y, scroll X Y DELTA, key NAME, " +
                  "type TEXT, wait SECONDS, clip [TEXT], build, menu SCREEN, deck ID, newrun, endrun, save, load, trader, dialogue ID");
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    Console.WriteLine("> " + line);
    try
    {
        string output = host.Run(line);
        if (output.Length > 0) Console.WriteLine(output);
    }
    catch (Exception e)
    {
        Console.WriteLine("error: " + e.Message);
    }
}
return 0;
