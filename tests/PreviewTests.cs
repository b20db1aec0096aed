/*
 * With Preview on, drivers answer from built-in preview values without a board and raise
 * CommandLog events marked as simulated. An identical command repeated in preview is logged only
 * once until preview is switched off and on again. A handler that throws stops neither later
 * handlers nor the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenreNor;
using Xunit;

public class PreviewTests
{
    [Fact]
    public void PreviewLogsSimulatedCommandsOnceAndReturnsPreviewValues()
    {
        using (var board = new EviyosDLL())
        {
            var log = new List<CommandLogEventArgs>();
            board.CommandLog += (sender, e) => log.Add(e);
            board.Preview = true;

            int duration = 0;
            Assert.Equal(BoardError.OK, board.ReadNormalDuration(ref duration));
            // With no board connected, the preview read gives 100.
            Assert.Equal(100, duration);
            // The repeated read adds no log entries.
            Assert.Equal(BoardError.OK, board.ReadNormalDuration(ref duration));
            Assert.Equal(BoardError.OK, board.SetNormalDuration(5));
            OperationMode mode = OperationMode.INVALID;
            // Reading the operation mode logs both an opmode and a mode query; opmode 3 with mode
            // 0 gives CONSTANT.
            Assert.Equal(BoardError.OK, board.ReadOperationMode(ref mode));
            Assert.Equal(OperationMode.CONSTANT, mode);

            Assert.Equal(new[]
            {
                "TX @normalduration{}", "RX @normalduration{100}", "TX @normalduration{5}",
                "TX @opmode{}", "RX @opmode{3}", "TX @mode{}", "RX @mode{0}",
            }, log.Select(e => e.Type + " " + e.Command));
            Assert.All(log, e => Assert.True(e.IsSimulated));
            // DisplayText puts a bracketed time stamp with milliseconds before the command.
            Assert.Matches(@"^\[\d\d:\d\d:\d\d\.\d{3}\] @normalduration\{\}$", log[0].DisplayText);

            // Leaving preview clears the repeat memory, so the same read is logged again.
            board.Preview = false;
            board.Preview = true;
            board.ReadNormalDuration(ref duration);
            // Index 7 follows the seven entries checked above.
            Assert.Equal("@normalduration{}", log[7].Command);
        }
    }

    [Fact]
    public void SequenceCountRepliesAreDroppedAndAFailingHandlerStopsNothing()
    {
        using (var board = new LC21())
        {
            var log = new List<string>();
            board.CommandLog += (sender, e) => { throw new InvalidOperationException(); };
            board.CommandLog += (sender, e) => log.Add(e.Command);
            board.Preview = true;

            int count = -1;
            // In preview, ReadSequenceCount returns 0 and logs nothing, not even to the second
            // handler.
            Assert.Equal(BoardError.OK, board.ReadSequenceCount(ref count));
            Assert.Equal(0, count);
            Assert.Empty(log);

            int boards = 0;
            Assert.Equal(BoardError.OK, board.ReadMaxBoards(ref boards));
            Assert.Equal(new[] { "@00RB{}", "@00RB{1}" }, log);
            // CLEAR entries display as empty text.
            Assert.Equal("", new CommandLogEventArgs(CommandLogType.CLEAR, "x").DisplayText);
        }
    }
}
