using Olfactometer.Motors;
using Xunit;

namespace Olfactometer.Tests;

public class ActorTests : BoardTest
{
    [Fact]
    public async Task MotorMovesReportPendingThenSuccessAndSyncReadsTheBoard()
    {
        var device = await Connect();
        var statuses = new List<Motors.MotorStatus>();
        device.MotorStatusChanged += (s, e) => { if (e.Type == Motors.MotorType.Dilution2) statuses.Add(e.Status); };

        device.Dilution2.MoveTo(5); // inverted flow: the board turns to -5 steps
        Assert.True(Until(() => statuses.Count == 2));
        Assert.Equal(new[] { Motors.MotorStatus.Pending, Motors.MotorStatus.Success }, statuses);
        // -8000 is -5 × 1600 microsteps per step.
        Assert.Equal(-8000, At(Board.Actual, 1));

        device.Dilution2.MoveToRelative(2);
        Assert.True(Until(() => statuses.Count == 4));
        // Moving 2 steps on from step 5 targets step 7, so the board ends at -7 × 1600 = -11200.
        Assert.Equal(-11200, At(Board.Actual, 1));

        lock (Board.Received) Board.Actual[0] = Board.Target[0] = -3200;
        device.Dilution1.SyncToHardware();
        // The test expects the -3200 microsteps read back to show as step 6, while
        // PositionMicroSteps keeps the raw value.
        Assert.True(Until(() => device.Dilution1.PositionSteps == 6));
        Assert.Equal(-3200, device.Dilution1.PositionMicroSteps);
    }

    [Fact]
    public async Task PanelSelectMovesToSeatsFollowsFeedbackAndResetsZeroAfterAFullTurn()
    {
        var device = await Connect();
        var select = device.PanelSelect;

        // Seat 4 maps to panel motor position 2. The 4266 on motor 2 fits two sixths of the
        // 12800-microstep turn, rounded down.
        Assert.Equal(2, select.MoveTo(4).MotorPosition);
        Assert.True(Until(() => device.CurrentPanel.SampleAtSeat == 4));
        Assert.Equal(4266, At(Board.Actual, 2));

        // MoveReferenceTo puts the reference rather than the sample at seat 4, which needs
        // position 5.
        Assert.Equal(5, select.MoveReferenceTo(4).MotorPosition);
        Assert.True(Until(() => device.CurrentPanel.MotorPosition == 5));
        // Positions wrap around: clockwise from 5 is 0, and counterclockwise is 4.
        Assert.Equal(0, select.PeekNext(Motors.MovementDirection.Clockwise).MotorPosition);
        Assert.Equal(4, select.PeekNext(Motors.MovementDirection.Counterclockwise).MotorPosition);

        // one step on from the last position completes a turn: the board is set back to zero
        Assert.Equal(0, select.MoveBy(Motors.MovementDirection.Clockwise).MotorPosition);
        Assert.True(Until(() => device.CurrentPanel.MotorPosition == 0));
        Assert.Contains(Sent(TMCL_COMMAND.MOVE_TO_POSITION), c => c.Value == 12800);
        Assert.True(Until(() => At(Board.Actual, 2) == 0));
        Assert.Equal(0, device.PanelStepper.PositionSteps);

        // Seat 9 has no mapping, so MoveTo returns null instead of moving.
        Assert.Null(select.MoveTo(9));
        Assert.Null(select.GetMappingForSeat(9));
        Assert.True(select.GetRandomMapping().Valid);
        Assert.NotNull(select.MoveRandom());
    }

    [Fact]
    public async Task DilutionSetsPwmBeforeTheMoveAndSwitchesTheStage29Valve()
    {
        var device = await ConnectBase();
        var dilutions = device.DilutionSystem;
        dilutions.FromRealData(Calibration());

        dilutions.SetDilution(29);
        // Stage 29 drives both dilution motors to 11200, which is 7 steps of 1600 microsteps.
        Assert.True(Until(() => At(Board.Actual, 0) == 11200 && At(Board.Actual, 1) == 11200));
        var sent = Board.Received.ToList();
        // 90 is stage 29's pwmOneMask. Its SET_OUTPUT on bank 3 must reach the board before the
        // first move.
        Assert.Equal(90, At(Board.Pwm, 4));
        Assert.True(sent.FindIndex(c => c.CommandID == TMCL_COMMAND.SET_OUTPUT && c.MotorOrBank == 3)
                    < sent.FindIndex(c => c.CommandID == TMCL_COMMAND.MOVE_TO_POSITION));
        // Output 1 is the valve that stage 29 switches on and stage 3 switches off.
        Assert.Equal(1, At(Board.Outputs, 1));

        dilutions.SetDilution(dilutions.Dilutions.First(d => d.ID == 3));
        Assert.True(Until(() => At(Board.Actual, 0) == 4800 && At(Board.Actual, 1) == 0));
        Assert.Equal(60, At(Board.Pwm, 4));
        Assert.Equal(0, At(Board.Outputs, 1));

        dilutions.SetToBlank();
        Assert.True(Until(() => At(Board.Actual, 0) == 0 && At(Board.Pwm, 4) == 20));

        var count = Board.Received.Count;
        dilutions.SetDilution(12); // not calibrated: nothing is sent
        // The pause gives any stray command time to reach the board before the count is compared.
        Thread.Sleep(300);
        Assert.Equal(count, Board.Received.Count);
    }

    [Fact]
    public async Task OutputsSwitchWithTheirMirrorsToggleReadInputsAndSetPwm()
    {
        var device = await Connect();
        var outputs = device.Outputs;

        Assert.True(outputs.GetOutputByName("MainValve", out var main));
        Assert.False(outputs.GetOutputByName("Nothing", out _));
        outputs.SetOutput(main, true);
        // MainValve mirrors onto wire 7, so switching it sets both wire 0 and wire 7.
        Assert.True(Until(() => At(Board.Outputs, 0) == 1 && At(Board.Outputs, 7) == 1));
        outputs.ToggleOutput(main);
        Assert.True(Until(() => At(Board.Outputs, 0) == 0 && At(Board.Outputs, 7) == 0));
        Assert.False(outputs.Outputs[0].State);

        outputs.GetAnalogOutput(0);
        // 734 is the value the rig puts on analog wire 0.
        Assert.True(Until(() => outputs.Inputs[0].Value == 734));

        ((Evo.EvoOutputAggregate)outputs).SetPWM(4, 55);
        Assert.True(Until(() => At(Board.Pwm, 4) == 55));

        var count = Board.Received.Count;
        // Wire 99 is unknown, so neither the set nor the read may reach the board.
        outputs.SetOutput(99, true);
        outputs.GetAnalogOutput(99);
        Thread.Sleep(300);
        Assert.Equal(count, Board.Received.Count);
    }

    [Fact]
    public async Task MemoryWritesRamOrEepromAndReadsBackWithAnEvent()
    {
        var device = await Connect();
        var memory = device.Memory;
        var reads = new List<MemoryReadEventArgs>();
        memory.MemoryReadEvent += (s, e) => reads.Add(e);

        // EEPROM and RAM are separate stores, and the indexer writes RAM. The RAM write to cell 6
        // therefore leaves EEPROM cell 6 at zero.
        memory.WriteCell(5, 42, MemoryLocation.EEPROM);
        memory.WriteCell(6, 7, MemoryLocation.RAM);
        memory[8] = 9;
        Assert.True(Until(() => Board.Eeprom[5] == 42 && Board.Ram[6] == 7 && Board.Ram[8] == 9));
        Assert.Equal(0, Board.Eeprom[6]);
        // The indexer answers from the device's copy. Cell 56 has no entry and gives null.
        Assert.Equal(9, memory[8]);
        Assert.Null(memory[56]);

        // RAM cell 5 is made to differ, so an event reporting 42 rather than 1 shows that the read
        // came from EEPROM.
        Board.Ram[5] = 1;
        memory.ReadCell(5, MemoryLocation.EEPROM);
        Assert.True(Until(() => reads.Count == 1));
        Assert.Equal((5, (byte)42), (reads[0].Cell, reads[0].Content));

        Board.Ram[6] = 3;
        memory.ReadCell(6, MemoryLocation.RAM);
        Assert.True(Until(() => reads.Count == 2));
        // A RAM read also refreshes the indexer's copy of the cell.
        Assert.Equal(3, memory[6]);
    }
}
