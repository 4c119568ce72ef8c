/*
 * Runs the i verb in a terminal and drives the console with xterm function-key sequences. It waits
 * for each screen text before sending the next key, so every step builds on the previous one's
 * result.
 */
namespace VeosSimConsole.Tests;

public sealed class InteractiveTests
{
    [Fact]
    public void TheConsoleTakesKeysInATerminal()
    {
        using var cli = new Cli("127.0.0.1");
        using var terminal = cli.Interactive("i");
        terminal.WaitFor("Press F1 for help.");

        terminal.Send("\u001bOP");
        terminal.WaitFor("F12 - Stop simulation");
        terminal.Send("\u001b[15;5~");
        terminal.WaitFor("Enter path to OSA file to load");
        terminal.Send(Cli.ExampleOsa + "\r");
        terminal.WaitFor("PreLoaded at 0 s");
        terminal.Send("\u001b[20~");
        terminal.WaitFor("Error: Cannot start the simulation in state Uninitialized.");
        terminal.Send("\u001b[17~");
        terminal.Send("\u001b[20~");
        terminal.WaitFor("Started at 0 s");
        terminal.Send("\u001b[24~");
        terminal.WaitFor("Stopped at ");
        // The 1 key asks for a pause time; an invalid entry is refused, and the prompt then
        // accepts a new value.
        terminal.Send("1");
        terminal.Send("later\r");
        terminal.WaitFor("Invalid pause time.");
        terminal.Send("2.5s\r");
        terminal.WaitFor("Pause time:          2.5 s");
    }
}
