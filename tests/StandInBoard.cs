using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FenreNor;
using FenreNor.StandIn;
using Xunit;

/// <summary>
/// Runs the board stand-in for one test. For a serial driver, socat links COM&lt;n&gt; in the
/// working folder to it; socat outlives the driver's port, so this ends it.
/// </summary>
internal sealed class StandInBoard : IDisposable
{
    public readonly BoardStandIn Board = new BoardStandIn();
    private Process _socat;
    private int _comNumber;

    public StandInBoard(int port = 0, params string[] registers)
    {
        foreach (string register in registers)
        {
            Board.Set(register);
        }
        Board.Start(port);
    }

    public int Port
    {
        get { return Board.Port; }
    }

    public static StandInBoard Serial(int comNumber, params string[] registers)
    {
        var board = new StandInBoard(0, registers);
        board._comNumber = comNumber;
        string link = "COM" + comNumber;
        File.Delete(link);
        board._socat = Process.Start(new ProcessStartInfo("socat",
            "pty,raw,echo=0,link=" + link + " tcp:127.0.0.1:" + board.Port + ",nodelay") { UseShellExecute = false });
        for (int i = 0; i < 100 && !File.Exists(link); i++)
        {
            Thread.Sleep(20);
        }
        return board;
    }

    /// <summary>
    /// The drivers drop stale input just before each command, so the answer to a set that nothing
    /// reads must have arrived by then; a caller's pause between a set and the next read gives it
    /// that time.
    /// </summary>
    public static void Settle()
    {
        Thread.Sleep(30);
    }

    /// <summary>Connects a driver over this board's serial link, or over TCP when it has none.</summary>
    public T Connect<T>(T driver) where T : BoardLibrary
    {
        BoardError result = _socat != null ? driver.ComportConnect(_comNumber) : driver.TCPIPConnect("127.0.0.1", Port);
        Assert.Equal(BoardError.OK, result);
        return driver;
    }

    public void Dispose()
    {
        if (_socat != null)
        {
            _socat.Kill();
            _socat.WaitForExit();
        }
        Board.Stop();
    }
}
