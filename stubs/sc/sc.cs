// Stand-in for sc.exe, the client of the Windows service control manager, which is not rebuilt:
// it only prints the call it was given. Mono has already split the command line into arguments,
// so an argument holding a space is printed in quotes and an empty "" inside one is gone.
using System;
using System.Linq;

static class Sc
{
    static void Main(string[] args)
    {
        Console.WriteLine(string.Join(" ", args.Select(arg => arg.Contains(" ") ? "\"" + arg + "\"" : arg)));
    }
}
