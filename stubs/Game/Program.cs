// Stand-in for the game the launcher starts: records that it started and in which working
// directory, by appending a line to game-started.log there and printing it.
using System;
using System.IO;

var line = $"Game started in {Directory.GetCurrentDirectory()}";
File.AppendAllText("game-started.log", line + Environment.NewLine);
Console.WriteLine(line);
