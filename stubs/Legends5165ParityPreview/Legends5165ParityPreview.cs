// Stand-in for the client loader that Legends5165Play starts and waits for. The game client is not
// part of this project, so it starts nothing and reports a successful start with exit code 0.
using System;

static class Legends5165ParityPreview
{
    static int Main() { Console.WriteLine("Client loader stand-in: no game client to start."); return 0; }
}
