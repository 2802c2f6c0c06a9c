/*
 * Reads commands from standard input, one per line, and prints what the mod produced:
 *   tick N | settings | chat | click LABEL | type [N:]TEXT | build DEFNAME | gizmo LABEL | incident DEFNAME
 *   mods | debug NAME | debuglist | save FILE | load FILE | service [PORT] | print | quit
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanviTro;
using Verse;

namespace LanviTroExample
{
    /// <summary>
    /// Runs a command loop over one Host: the game is set up once at start, then each input line
    /// runs one command and whatever the mod produced since is printed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new Host();
            // An optional first argument is the mod root; without it Host searches upward from the
            // program's folder for About/About.xml, falling back to the working directory.
            host.LoadMod(args.Length > 0 ? args[0] : null);
            host.NewGame();
            Console.WriteLine($"Game started: {host.Map.mapPawns.FreeColonistsSpawnedCount} colonists. Commands: tick N, settings, chat, click LABEL, type [N:]TEXT, build DEF, gizmo LABEL, incident DEF, mods, debug NAME, debuglist, save FILE, load FILE, service [PORT], print, quit");
            // The chat keeps only its newest lines, so each message is printed once, by identity.
            var shownChat = new HashSet<ChatMessage>(ReferenceEqualityComparer.Instance);
            // Letters, messages and log lines are printed by position: each counter holds how many
            // entries of its list were already printed, and Skip prints only those added since.
            int shownLetters = 0, shownMessages = 0, shownLog = 0;
            void PrintNew()
            {
                // Before the chat game component exists this loops over an empty list; HashSet.Add
                // returns false for a message already printed, so none is printed twice.
                foreach (var c in LiveChatGameComponent.Instance?.messages ?? new List<ChatMessage>())
                    if (shownChat.Add(c)) Console.WriteLine($"[chat] {c.username}: {c.text}");
                var letters = host.Letters();
                foreach (var l in letters.Skip(shownLetters)) Console.WriteLine("[letter] " + l);
                shownLetters = letters.Count;
                var msgs = host.MessagesShown();
                foreach (var m in msgs.Skip(shownMessages)) Console.WriteLine("[message] " + m);
                shownMessages = msgs.Count;
                foreach (var l in Log.Lines.Skip(shownLog)) Console.WriteLine("[log] " + l);
                shownLog = Log.Lines.Count;
            }
            PrintNew();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                // The command is the text before the first space and the argument is the trimmed
                // rest, so "click  Open chat" gives "click" and "Open chat"; a line without a
                // space has an empty argument.
                int sp = line.IndexOf(' ');
                string cmd = sp < 0 ? line : line.Substring(0, sp);
                string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                try
                {
                    switch (cmd)
                    {
                        case "tick": // printed as it comes, since old chat lines fade and are dropped
                            // Without an argument this runs one tick; 0 or a negative count runs
                            // none, and a non-number throws, which the catch below prints as an
                            // error.
                            for (int i = arg.Length > 0 ? int.Parse(arg) : 1; i > 0; i--) { host.Tick(); PrintNew(); }
                            break;
                        // One frame right after opening draws the new window, so a following print
                        // lists its labels.
                        case "settings": host.OpenSettings(); host.Frame(); break;
                        case "chat": host.OpenChat(); host.Frame(); break;
                        case "click": Console.WriteLine(host.Click(arg) ? "clicked " + arg : "no control " + arg); break;
                        case "type":
                            int colon = arg.IndexOf(':');
                            // "type 2:hello" types hello into the third text field; when the part
                            // before the colon is not a number, as in "a:b", or the colon comes
                            // first, the whole argument goes into the first field.
                            if (colon > 0 && int.TryParse(arg.Substring(0, colon), out int field)) host.Type(arg.Substring(colon + 1), field);
                            else host.Type(arg);
                            break;
                        case "build": Console.WriteLine("built " + host.Build(arg).LabelCap); break;
                        case "gizmo": Console.WriteLine(host.UseGizmo(arg) ? "used " + arg : "no gizmo " + arg); break;
                        case "incident": Console.WriteLine("incident " + arg + ": " + host.FireIncident(arg)); break;
                        case "debug": Console.WriteLine(host.RunDebugAction(arg) ? "ran " + arg : "no debug action " + arg); break;
                        case "mods": host.InstallOtherMods(); Console.WriteLine("installed the RimTalk, RimChat and Phinix stand-ins"); break;
                        case "debuglist": foreach (var a in Host.DebugActions()) Console.WriteLine("  " + a.name); break;
                        case "save": host.Save(arg); Console.WriteLine("saved " + arg); break;
                        case "load": host.Load(arg); Console.WriteLine("loaded " + arg); break;
                        case "service":
                            // No argument passes port 0, which makes the service pick a free port.
                            var service = host.StartChatService(arg.Length > 0 ? int.Parse(arg) : 0);
                            Console.WriteLine("chat service on " + service.EndpointUrl);
                            break;
                        case "print":
                            Console.WriteLine("windows: " + string.Join(", ", host.WindowLabels()));
                            // Distinct shows each drawn label once, even when several controls
                            // share it.
                            Console.WriteLine("labels: " + string.Join(" | ", Widgets.DrawnLabels.Distinct()));
                            break;
                        // Returns at once, without the final PrintNew.
                        case "quit": return 0;
                        default: Console.WriteLine("unknown command " + cmd); break;
                    }
                }
                catch (Exception ex)
                {
                    // Methods run by reflection, such as debug actions, throw a wrapping
                    // exception, so its inner message is shown when there is one; the loop then
                    // reads the next line.
                    Console.WriteLine("error: " + (ex.InnerException ?? ex).Message);
                }
                PrintNew();
            }
            return 0;
        }
    }
}
