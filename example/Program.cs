// The host's part (see README): loads the plug-in as BepInEx does, then runs its commands.
using System;
using System.Globalization;
using Photon.Pun;
using UnityEngine;

namespace brametia.TimeControl
{
    internal static class Program
    {
        /// <summary>
        /// Room custom property that carries the published scale; the room command writes it
        /// directly and Main reads it back for its report.
        /// </summary>
        private const string Key = "brametia.TimeControl.Scale";
        /// <summary>
        /// Length of the one frame that follows each command, and of each frame that wait steps
        /// through.
        /// </summary>
        private const float Step = 1f / 60f;
        /// <summary>
        /// Arguments and a cursor shared by Main, Run and Number: a command and its operands are
        /// consumed by advancing _next, so a missing optional number leaves the next word for the
        /// following command.
        /// </summary>
        private static string[] _args;
        private static int _next;

        private static int Main(string[] args)
        {
            // The invariant culture makes float.TryParse accept a dot, as in 0.5, and makes the
            // report print one, whatever the machine's locale.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            _args = args;
            // The Plugin must be added before any command runs: TimeControl calls made before it
            // is loaded only log a warning and change nothing.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            try
            {
                while (_next < args.Length)
                {
                    // start marks the command so the report echoes it with every operand it took:
                    // for slow 0.5 2, _next moves from 0 to 3 and the line begins slow 0.5 2.
                    int start = _next;
                    if (Run(args[_next++])) Engine.Frame(Step);
                    string line = string.Join(" ", args, start, _next - start) + ": timeScale=" + Time.timeScale + " fixedDeltaTime=" + Time.fixedDeltaTime
                        + " active=" + TimeControl.IsActive + " scale=" + TimeControl.CurrentScale;
                    var pc = PlayerController.instance;
                    if (pc != null) line += " speeds=" + pc.MoveSpeed + "/" + pc.SprintSpeed + "/" + pc.CrouchSpeed;
                    object room;
                    if (PhotonNetwork.InRoom) line += " room=" + (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(Key, out room) ? room : "none");
                    Console.WriteLine(line);
                }
                return 0;
            }
            catch (FormatException e)
            {
                Console.WriteLine(e.Message + "\nusage: player MOVE SPRINT CROUCH | host | client | room VALUE | slow|fast|apply S [D] | restore | wait SECONDS | quit");
                return 2;
            }
        }

        // Runs one command; false where no frame follows (after quit).
        private static bool Run(string command)
        {
            float value;
            switch (command)
            {
                case "player":
                    var pc = new GameObject("Player").AddComponent<PlayerController>();
                    pc.MoveSpeed = Number(); pc.SprintSpeed = Number(); pc.CrouchSpeed = Number();
                    break;
                case "host":
                case "client":
                    PhotonNetwork.CurrentRoom = new Room();
                    PhotonNetwork.IsMasterClient = command == "host";
                    break;
                case "room":
                    if (!PhotonNetwork.InRoom || _next >= _args.Length) throw new FormatException("room needs a room and a value");
                    string text = _args[_next++];
                    // A parseable value is stored as a float and anything else as the raw string,
                    // so a room holding a non-float value can be tried out.
                    PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { Key, float.TryParse(text, out value) ? (object)value : text } });
                    break;
                case "slow": TimeControl.Slow(Number(), Number(true)); break;
                case "fast": TimeControl.Fast(Number(), Number(true)); break;
                case "apply": TimeControl.Apply(Number(), Number(true)); break;
                case "restore": TimeControl.Restore(); break;
                case "wait":
                    // Steps whole frames while more than half a step remains, which absorbs float
                    // drift: wait 0.05 runs three frames, and Main then adds its usual one.
                    for (value = Number(); value > Step / 2; value -= Step) Engine.Frame(Step);
                    break;
                case "quit": Engine.Quit(); return false;
                default: throw new FormatException("unknown command: " + command);
            }
            return true;
        }

        // The next argument as a number; an optional one is 0 where none is given.
        private static float Number(bool optional = false)
        {
            float value;
            if (_next < _args.Length && float.TryParse(_args[_next], out value)) { _next++; return value; }
            if (optional) return 0f;
            // _next is at least 1 here because the command itself was consumed before Number ran.
            throw new FormatException("missing or bad number after " + _args[_next - 1]);
        }
    }
}
