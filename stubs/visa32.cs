// Stand-in for the VISA library's visa32 class and the GPIB bench it reaches: no VISA library,
// GPIB card or instrument exists here. It simulates an HP 3245A source at GPIB address 9 cabled to
// an HP 3458A meter at address 22; no instrument answers at any other address. It holds only the
// members that Program.cs calls. On a real bench the vendor's visa32.cs takes this file's place.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

public class visa32
{
    const int SourceAddress = 9;
    const int MeterAddress = 22;

    static int nextSession = 1;
    static Dictionary<int, int> addressOfSession = new Dictionary<int, int>();
    static Dictionary<int, string> pendingReply = new Dictionary<int, string>();

    static string sourceFunction = "DCV";
    static double sourceOutput;
    static double sourceRange;
    static int calPoint;        // 0 while no calibration runs
    static int lastCalPoint;
    static int calibrationsDone;

    static string meterFunction = "DCV";

    public static int viOpenDefaultRM(out int session)
    {
        session = nextSession++;
        return 0;
    }

    public static int viOpen(int resourceManager, string resource, int accessMode, int timeout, out int session)
    {
        // resource is "GPIB0::address::INSTR"
        session = nextSession++;
        // Unlike a real VISA library, which returns an error status when no instrument answers at
        // the resource, this stub opens a session for any address and always returns 0.
        addressOfSession[session] = int.Parse(resource.Split(':')[2], CultureInfo.InvariantCulture);
        return 0;
    }

    public static int viPrintf(int session, string text)
    {
        int address;
        addressOfSession.TryGetValue(session, out address);

        string command = text.Trim();
        string reply = address == SourceAddress ? Source(command) : address == MeterAddress ? Meter(command) : null;

        if (reply != null)
            pendingReply[session] = reply + "\n";

        return 0;
    }

    public static int viScanf(int session, string format, byte[] buffer)
    {
        string reply;

        if (pendingReply.TryGetValue(session, out reply))
        {
            pendingReply.Remove(session);
            Encoding.ASCII.GetBytes(reply, 0, Math.Min(reply.Length, buffer.Length), buffer, 0);
        }

        // With no reply pending, the buffer is left as it was and 0 is returned, where a real VISA
        // read would end with a timeout error status.
        return 0;
    }

    public static int viClose(int session)
    {
        addressOfSession.Remove(session);
        return 0;
    }

    static string Source(string command)
    {
        string[] words = command.Split(' ');

        switch (words[0])
        {
            case "ID?": return "HP3245A";
            case "REV?": return "1";
            case "CALSTR?": return "STAND-IN BENCH";
            case "CALNUM?": return calibrationsDone.ToString(CultureInfo.InvariantCulture);
            case "ERRSTR?": return "0,NO ERROR";
            case "ERR?": return "0";
            case "RANGE?": return sourceRange.ToString(CultureInfo.InvariantCulture);

            case "APPLY":
                sourceFunction = words[1];
                sourceOutput = Number(words[2]);
                break;

            case "RANGE":
                sourceRange = words[1] == "AUTO" ? 0 : Number(words[1]);
                break;

            case "CAL":
                if (words[1] == "VALUE")
                {
                    if (calPoint == 0)
                        break;

                    if (calPoint == lastCalPoint)
                    {
                        calPoint = 0;
                        calibrationsDone++;
                    }
                    else
                        MoveToCalPoint(calPoint + 1);
                }
                else
                {
                    lastCalPoint = words[1] == "VOLTS" ? 47 : 71;
                    MoveToCalPoint(1);
                }
                break;
        }

        return null;
    }

    /// <summary>
    /// Points 1-47 are voltages and 48-71 currents, stepping through the decades in both
    /// polarities.
    /// </summary>
    static void MoveToCalPoint(int point)
    {
        calPoint = point;
        sourceFunction = point <= 47 ? "DCV" : "DCI";

        double sign = point % 2 == 0 ? -1 : 1;
        sourceOutput = point <= 47 ? sign * Math.Pow(10, 1 - point / 2 % 3) : sign * Math.Pow(10, -1 - point / 2 % 4);
    }

    static string Meter(string command)
    {
        switch (command)
        {
            case "ID?": return "HP3458A";
            case "REV?": return "1";
            case "CALSTR?": return "STAND-IN BENCH";
            case "CALNUM?": return "0";
            case "ERRSTR?": return "0,NO ERROR";
            case "TEMP?": return "36.5";
            case "LINE?": return "50";

            case "DCV":
            case "DCI":
                meterFunction = command;
                break;

            case "TRIG AUTO":
                return (meterFunction == sourceFunction ? sourceOutput : 0).ToString(CultureInfo.InvariantCulture);
        }

        return null;
    }

    static double Number(string text)
    {
        return double.Parse(text, CultureInfo.InvariantCulture);
    }
}
