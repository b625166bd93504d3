// Stand-in for the client installer (desk_setup.exe) and the song tool (songtool.exe) that the
// download host serves: setup.sh compiles it with mcs, so Mono runs the downloaded file when the
// window starts it. It records its own path and arguments to /tmp/stub-calls.log and does nothing else.
using System;
using System.IO;
using System.Reflection;

class StandIn
{
    static void Main(string[] args)
    {
        File.AppendAllText("/tmp/stub-calls.log", Assembly.GetEntryAssembly().Location + " " + string.Join(" ", args) + "\n");
    }
}
