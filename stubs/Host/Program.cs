// The stand-in head's entry point: starts the app, then delivers one command a line from standard input.
using Calvefen.Host;

var app = new HeadlessApp();
while (Console.ReadLine() is { } line) app.Run(line);
