// Stand-in for a Pyxis 2/3 rotator on its serial line: a plain simulation, not the device. It
// reads the six-character commands (and QQ) that Pyxis2and3 writes on standard input and answers
// on standard output; line.sh joins both to a pseudo-terminal. Replies read as lines end in "\n\r".
// A move answers "!", then one character per step as it turns, then "F"; idle, it is silent.
// The firmware version is the first argument ("none": an old low-res device that does not answer).
using System;
using System.IO;
using System.Text;
using System.Threading;

static class PyxisSerialDevice
{
    const string NL = "\n\r";
    const double DegreesPerTick = 0.9;
    static readonly object stateLock = new object();
    static Stream output = Console.OpenStandardOutput();
    static string version;
    static int resolution, steps, target, direction = 1, stepTime, defaultStepTime;
    static bool moving, asleep, homeOnStart = true;
    static int finishing;

    static void Main(string[] args)
    {
        version = args.Length > 0 ? args[0] : "none";
        bool threeInch = version != "none" && double.Parse(version, System.Globalization.CultureInfo.InvariantCulture) >= 3;
        resolution = threeInch ? 46080 : 5280;
        stepTime = defaultStepTime = threeInch ? 3 : 8;
        new Thread(Turn) { IsBackground = true }.Start();

        Stream input = Console.OpenStandardInput();
        var command = new StringBuilder();
        int b;
        while ((b = input.ReadByte()) >= 0)
        {
            command.Append((char)b);
            if (command[0] == 'Q' && command.Length == 2)
            {
                bool halt = command.ToString() == "QQ";
                if (halt)
                    Halt();
                command.Remove(0, halt ? 2 : 1);
            }
            else if (command[0] != 'C' && command[0] != 'Q')
                command.Clear();
            else if (command.Length == 6)
            {
                lock (stateLock)
                    Answer(command.ToString());
                command.Clear();
            }
        }
    }

    static void Answer(string cmd)
    {
        if (asleep && cmd != "CCLINK" && cmd != "CWAKUP" && cmd != "CSLEEP")
            return;
        if (cmd == "CCLINK") Send(asleep ? "S" + NL : "!" + NL);
        else if (cmd == "CVxxxx") { if (version != "none") Send(version + NL); }
        else if (cmd == "CMREAD") Send(direction + NL);
        else if (cmd == "CD0xxx" || cmd == "CD1xxx") direction = cmd[2] - '0';
        else if (cmd == "CFGETS") Send(steps.ToString("00000") + NL);
        else if (cmd == "CGETPA") Send((steps * 360 / resolution).ToString("000") + NL);
        else if (cmd == "CHOMEx") StartMove(0);
        else if (cmd == "CSLEEP") { asleep = true; Send("S" + NL); }
        else if (cmd == "CWAKUP") { asleep = false; Send("!" + NL); }
        else if (cmd.StartsWith("CTxx")) { stepTime = int.Parse(cmd.Substring(4)); Send("!" + NL); }
        else if (cmd == "CUxxxx") Send(stepTime.ToString("00000") + NL);
        else if (cmd == "CJ0000" || cmd == "CJ1111") homeOnStart = cmd == "CJ0000";
        else if (cmd == "CRxxxx") stepTime = defaultStepTime;
        else if (cmd == "CX0001" || cmd == "CX0011") { steps = (steps + (cmd == "CX0001" ? 1 : resolution - 1)) % resolution; Send("!"); }
        else if (cmd.StartsWith("CPA")) StartMove(int.Parse(cmd.Substring(3)) * resolution / 360);
        else if (char.IsDigit(cmd[1])) StartMove(int.Parse(cmd.Substring(1)) % resolution);
    }

    static void StartMove(int newTarget)
    {
        target = newTarget;
        moving = true;
        Send("!");
    }

    static void Halt()
    {
        lock (stateLock)
            if (moving)
            {
                moving = false;
                Send("Q");
            }
    }

    // Turns toward the target a few degrees each tick, one character a step, never across 180.
    // The closing "F" comes alone 50 ms after the last step, and that last batch of steps is
    // never exactly 10 characters: Pyxis2and3 drains more than 10 waiting characters at once, and
    // Mono's ReadExisting, unlike Windows', waits for a character when none is waiting, so the F
    // must still be waiting when the reader looks for it.
    static void Turn()
    {
        while (true)
        {
            Thread.Sleep(10);
            lock (stateLock)
            {
                if (finishing > 0 && --finishing == 0)
                    Send("F");
                if (!moving)
                    continue;
                int way = Math.Sign(Unwrapped(target) - Unwrapped(steps));
                int remaining = Math.Abs(Unwrapped(target) - Unwrapped(steps));
                int count = Math.Min(remaining, (int)(resolution * DegreesPerTick / 360));
                if (remaining - count == 10)
                    count++;
                steps = (steps + way * count + resolution) % resolution;
                Send(new string('.', count));
                moving = steps != target;
                finishing = moving ? 0 : 5;
            }
        }
    }

    static int Unwrapped(int position)
    {
        return position > resolution / 2 ? position - resolution : position;
    }

    static void Send(string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        output.Write(bytes, 0, bytes.Length);
        output.Flush();
    }
}
