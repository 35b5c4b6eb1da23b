// The Unity player's part, and no more: a scene with the launcher's GameObject, frames at about
// 60 a second, and after each line typed the screen list. A typed number clicks that button;
// "quit", the end of input, or Application.Quit ends it.
using System;
using System.Collections.Concurrent;
using System.Threading;
using HelbreathLauncher;
using UnityEngine;

bool quit = false;
Application.quitting += () => quit = true;

GameObject launcher = new GameObject("Launcher");
launcher.AddComponent<LauncherUI>();

BlockingCollection<string> typed = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) typed.Add(line);
    typed.CompleteAdding();
}) { IsBackground = true }.Start();

Console.WriteLine("Type a button's number to click it, an empty line to show the screen, quit to end.");
while (!quit && !typed.IsCompleted)
{
    Player.Frame();
    if (typed.TryTake(out string input))
    {
        input = input.Trim();
        if (input == "quit") break;
        if (int.TryParse(input, out int number)) Player.Click(number);
        Console.Write(Player.Describe());
    }
    Thread.Sleep(16);
}
