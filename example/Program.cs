/*
 * Runs one scripted session through the host. It lists the inventory, opens the inventory screen
 * with no chest, picks up one club and runs a frame with Delete held. Then it prints the plug-in's
 * window texts, presses Confirm, runs another frame, and prints the last message and the
 * inventory.
 */
using System;
using UnityEngine;

namespace RecycleCore.Example
{
    internal static class Program
    {
        private static void Main()
        {
            using var host = new Host();
            var inventory = host.Player.GetInventory();
            Console.WriteLine(Host.Describe(inventory));
            host.Gui.Show(null);
            host.PickUp(inventory, host.Stacks(inventory, host.Club)[0], 1);
            host.Frame(KeyCode.Delete);
            Console.WriteLine("Preview window:");
            foreach (var text in host.Texts()) Console.WriteLine("  " + text);
            Console.WriteLine(host.Press("Confirm") ? "Pressed Confirm." : "Confirm can't be pressed.");
            host.Frame();
            Console.WriteLine("Message: " + MessageHud.LastMessage);
            Console.WriteLine(Host.Describe(inventory));
        }
    }
}
