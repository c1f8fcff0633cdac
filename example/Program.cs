// The example does iiko Front's part: it loads the world into the stand-ins, creates the plug-in,
// then reads the cashier's lines from standard input until "quit" or the end of input.
using System;
using System.IO;
using Clients.BeInTouch;
using Plugin.EvbeNor;
using Resto.Front.Api;

var world = File.ReadAllText(args.Length > 0 ? args[0] : "example/world.json");
var host = FrontHost.Load(world);
var beInTouch = BeInTouchServer.Load(world);

using var plugin = new BeInTouchPlugin();
Console.WriteLine("Cashier's lines: payscreen N | pay N | closesession | cloud PATH | quit");

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (words.Length > 0 ? words[0] : "")
        {
            case "payscreen": host.OpenPaymentScreen(int.Parse(words[1])); break;
            case "pay": host.Pay(int.Parse(words[1])); break;
            case "closesession": host.CloseCafeSession(); break;
            case "cloud": Console.WriteLine(beInTouch.SendRequest(words[1])); break;
            case "": break;
            default: Console.WriteLine($"Unknown line: {line}"); break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{ex.GetType().Name}: {ex.Message}");
    }
}
