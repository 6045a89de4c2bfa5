/*
 * Runs the built player as a separate dotnet process, typing commands on its standard input and
 * cutting its standard output into screens at each blank line. Within one test, every Run shares a
 * temporary home directory, so settings saved by one run are read back by the next. The helpers
 * pull "name: value" lines, maze rows, cell coordinates and Q-value lines out of a screen's text.
 * Screen indexes in the tests count the opening screen as 0 and then one screen per command.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// One test a job of the menu and the maze, through the player as a user drives it, reading its screen.
public class PlayerTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh directory that its runs
    /// share and no other test sees.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory().FullName;

    // Starts the player with its own saved settings, types the commands, and returns each screen printed.
    string[] Run(params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet", typeof(Player).Assembly.Location)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // Pointing HOME here keeps the player's saved settings inside the test's own directory.
        start.Environment["HOME"] = home;
        // Invariant globalization keeps numbers printed as "0.2" whatever the machine's culture
        // is.
        start.Environment["DOTNET_SYSTEM_GLOBALIZATION_INVARIANT"] = "1";
        using Process player = Process.Start(start);
        // Reading standard error in the background drains it, so the player can't stall on a full
        // error pipe while standard output is read to the end.
        player.BeginErrorReadLine();
        player.StandardInput.Write(string.Join("\n", commands) + "\n");
        // Closing input after the last command gives the player end of input once every command
        // has been typed.
        player.StandardInput.Close();
        string output = player.StandardOutput.ReadToEnd();
        player.WaitForExit();
        // Screens are separated by a blank line; empty pieces such as a trailing one are dropped,
        // so "a\n\nb" gives the two screens "a" and "b".
        return output.Split("\n\n", StringSplitOptions.RemoveEmptyEntries);
    }

    static string Value(string screen, string name)
    {
        // Gives the text after "name: " on the first line that starts with it, so "seedTxt: 1000"
        // gives "1000". A field that isn't shown gives null, which some tests assert.
        return screen.Split('\n').FirstOrDefault(line => line.StartsWith(name + ": "))?.Substring(name.Length + 2);
    }

    static int Number(string screen, string name)
    {
        // A missing field gives null, and int.Parse then throws, which fails the test.
        return int.Parse(Value(screen, name));
    }

    static string[] Grid(string screen)
    {
        // Maze rows are the lines made only of '#', '.', '+', 'A' and 'G', kept in printed order
        // from top to bottom.
        return screen.Split('\n').Where(line => Regex.IsMatch(line, "^[#.+AG]+$")).ToArray();
    }

    static (int, int) Cell(string screen, char what)
    {
        string[] grid = Grid(screen);
        int row = Array.FindIndex(grid, line => line.Contains(what));
        // x is the column and y counts from the bottom row: in a 9-row grid, a mark on the top
        // printed row has y 8. A missing mark makes row -1, and the indexing throws.
        return (grid[row].IndexOf(what), grid.Length - 1 - row);
    }

    static string[] QLines(string screen)
    {
        return screen.Split('\n').Where(line => Regex.IsMatch(line, @"^\d+,\d+: N=")).ToArray();
    }

    [Fact]
    public void Menu_OpensWithDefaults_ThenWithTheSavedSettings_EvenWithAnEmptyThreshold_AndAnEmptySizeSavesNothing()
    {
        string first = Run()[0];
        Assert.Equal(("8", "1000"), (Value(first, "sizeXtxt"), Value(first, "seedTxt")));

        // An empty threshold field must not stop the save.
        Run("sizeXtxt 12", "seedTxt 5", "epsilonSlider 0.2", "toggleTraccia on", "sogliaTxt", "ParseAndSave");
        // The empty size makes this save do nothing, so the seed must stay 5 rather than 9.
        Run("sizeYtxt", "seedTxt 9", "ParseAndSave");

        string screen = Run()[0];
        Assert.Equal(("12", "5", "0.2 (0.20)", "on"),
            (Value(screen, "sizeXtxt"), Value(screen, "seedTxt"), Value(screen, "epsilonSlider"), Value(screen, "toggleTraccia")));
    }

    [Fact]
    public void DefaultGUI_PutsTheDefaultsIntoTheFields()
    {
        string screen = Run("sizeXtxt 30", "DefaultGUI").Last();
        Assert.Equal(("10", "-1", "-50000", "0.9 (0.90)", "off"),
            (Value(screen, "sizeXtxt"), Value(screen, "seedTxt"), Value(screen, "sogliaTxt"), Value(screen, "alfaSlider"), Value(screen, "toggleTraccia")));
    }

    [Fact]
    public void SliderNumber_FollowsTheSlider()
    {
        Assert.Equal("0.37 (0.37)", Value(Run("discountSlider 0.37").Last(), "discountSlider"));
    }

    [Fact]
    public void Genera_OpensAMazeOfTheTypedSize_TheSameSeedGivingTheSameMaze()
    {
        // The second run uses no fields of its own and must rebuild the same grid from the
        // settings carried over through the shared home.
        string[] maze = Grid(Run("sizeXtxt 12", "sizeYtxt 9", "seedTxt 42", "sogliaTxt", "Genera").Last());
        Assert.Equal(9, maze.Length);
        Assert.All(maze, row => Assert.Equal(12, row.Length));
        Assert.Equal(1, string.Concat(maze).Count(c => c == 'A'));
        Assert.Equal(1, string.Concat(maze).Count(c => c == 'G'));

        Assert.Equal(maze, Grid(Run("Genera").Last()));
        Assert.NotEqual(Grid(Run("seedTxt -1", "Genera").Last()), Grid(Run("Genera").Last()));
    }

    [Fact]
    public void Quit_EndsThePlayer()
    {
        Assert.DoesNotContain(Run("Quit", "sizeXtxt 99"), screen => screen.Contains("sizeXtxt: 99"));
    }

    [Fact]
    public void StartQLearning_WalksToTheGoal_ShowingQValuesArrowsAndVisitedTiles()
    {
        // The '+' marks visited tiles, and a '*' must appear on some Q-value line.
        string screen = Run("Genera", "setTimer 0", "StartQLearning", "wait 20").Last();
        Assert.True(Number(screen, "episodeTxt") >= 1);
        Assert.Contains('+', string.Concat(Grid(screen)));
        Assert.Contains(QLines(screen), line => line.Contains('*'));
        Assert.Contains(Value(screen, "actionTxt"), new[] { "Nord", "Sud", "East", "Weast" });
    }

    [Fact]
    public void Traccia_ShowsTheDecayPanel_AndUpdatesEveryTile()
    {
        Assert.Null(Value(Run("Genera").Last(), "decadimentoSlider"));

        // With traces on, every non-wall tile must get a Q line, and the decay slider must show
        // 0.8.
        string screen = Run("toggleTraccia on", "Genera", "NextStepQLearning", "NextStepQLearning").Last();
        Assert.Equal("0.8", Value(screen, "decadimentoSlider"));
        Assert.Equal(string.Concat(Grid(screen)).Count(c => c != '#'), QLines(screen).Length);
        Assert.Contains('+', string.Concat(Grid(screen)));
    }

    [Fact]
    public void ConvergenceThreshold_EndsAnEpisodeEarly()
    {
        string screen = Run("toggleConvergenza on", "sogliaTxt -10", "Genera", "JumpXEpisodeQLearning 5", "wait 1").Last();
        Assert.Equal(5, Number(screen, "episodeTxt"));
        Assert.True(Number(screen, "stepTxt") <= 3);
    }

    [Fact]
    public void PauseQLearning_StopsTheSteps_AndStartQLearningGoesOn()
    {
        // Screen 4 follows PauseQLearning and screen 5 follows the two-second wait, so equal step
        // counts mean no step ran while paused. Screen 7 follows the resume.
        string[] screens = Run("Genera", "StartQLearning", "wait 1", "PauseQLearning", "wait 2", "StartQLearning", "wait 1");
        Assert.Equal(Value(screens[4], "stepTxt"), Value(screens[5], "stepTxt"));
        Assert.True(Number(screens[7], "stepTxt") > Number(screens[5], "stepTxt"));
    }

    [Fact]
    public void NextStepQLearning_UpdatesTheSarsaValue_ThenMovesOneCellOrStaysAtAWall()
    {
        string[] screens = Run("Genera", "NextStepQLearning", "NextStepQLearning");
        var (x, y) = Cell(screens[2], 'A');
        // Captures the starred action letter and its value on the Q line for the agent's cell.
        Match q = Regex.Match(screens[2], $@"^{x},{y}: .*([NSEW])=(-?\d+)\*", RegexOptions.Multiline);
        // The accepted values are 0.8 times -5, -70 and 100.
        Assert.Contains(q.Groups[2].Value, new[] { "-4", "-56", "80" });

        // A value of -56 is treated as bumping a wall, so the agent stays. Otherwise N raises y, S
        // lowers it, E raises x, and anything else lowers x.
        var moved = q.Groups[2].Value == "-56" ? (x, y) : q.Groups[1].Value switch
        {
            "N" => (x, y + 1), "S" => (x, y - 1), "E" => (x + 1, y), _ => (x - 1, y)
        };
        Assert.Equal(moved, Cell(screens[3], 'A'));
        Assert.Equal(2, Number(screens[3], "stepTxt"));
    }

    [Fact]
    public void JumpXEpisodeQLearning_CountsTheEpisodes_FromTheArgumentOrTheJumpField()
    {
        // The -1 argument makes the jump use the jumpInt field's 2, so the count goes from 3 to 5
        // and then stays at 5 after a further wait.
        string[] screens = Run("Genera", "JumpXEpisodeQLearning 3", "wait 1", "jumpInt 2", "JumpXEpisodeQLearning -1", "wait 1", "wait 1");
        Assert.Equal(3, Number(screens[3], "episodeTxt"));
        Assert.Equal(5, Number(screens[6], "episodeTxt"));
        Assert.Equal(5, Number(screens[7], "episodeTxt"));
    }

    [Fact]
    public void PlayOnlyXEpisodeQLearning_AnimatesTheEpisodesThenStops()
    {
        // Screen 4, half a second in, must still be in the middle of the episodes. Screen 5 must
        // show both episodes done, and screen 6 must show the step count frozen.
        string[] screens = Run("Genera", "setTimer 0", "PlayOnlyXEpisodeQLearning 2", "wait 0.5", "wait 30", "wait 2");
        Assert.True(Number(screens[4], "episodeTxt") < 2);
        Assert.Equal(2, Number(screens[5], "episodeTxt"));
        Assert.Equal(Value(screens[5], "stepTxt"), Value(screens[6], "stepTxt"));
    }

    [Fact]
    public void Sliders_ChangeTheSpeedAndTheLearningRateWhileItRuns()
    {
        // Screen 5 is one second at the default speed. Screen 7 is one second after setTimer 0.2,
        // which must add at least 50 steps.
        string[] screens = Run("sizeXtxt 20", "sizeYtxt 20", "Genera", "StartQLearning", "wait 1", "setTimer 0.2", "wait 1");
        Assert.InRange(Number(screens[5], "stepTxt"), 9, 12);
        Assert.True(Number(screens[7], "stepTxt") - Number(screens[5], "stepTxt") >= 50);

        string screen = Run("Genera", "alfaSlider 0.5", "NextStepQLearning").Last();
        var (x, y) = Cell(screen, 'A');
        // With alfa at 0.5, the accepted values are half of the 0.8 case above.
        Assert.Matches($@"(?m)^{x},{y}: .*=(-2.5|-35|50)\*", screen);
    }

    [Fact]
    public void Camera_StartsCentred_Zooms_Moves_AndFollowsTheAgent()
    {
        // Screens: 1 Genera, 3 after ZoomIn and MoveCamera, 6 after one second of holding right, 7
        // after ToggleFollow, 8 after the scroll, 10 after ZoomOut. The camera line reads "x y z
        // size s".
        string[] screens = Run("Genera", "ZoomIn", "MoveCamera 2", "axis Horizontal 1", "wait 1", "axis Horizontal 0",
            "ToggleFollow", "axis Mouse ScrollWheel -0.1", "axis Mouse ScrollWheel 0", "ZoomOut");
        Assert.Equal("4.5 4 -9.5 size 4", Value(screens[1], "camera"));
        Assert.Equal("5.5 4 -9.5 size 3", Value(screens[3], "camera"));
        Assert.True(float.Parse(Value(screens[6], "camera").Split(' ')[0]) > 15);
        var (x, y) = Cell(screens[7], 'A');
        Assert.Equal($"{x} {y} -9.5 size 4", Value(screens[8], "camera"));
        Assert.Equal($"{x} {y} -9.5 size 5", Value(screens[10], "camera"));
    }

    [Fact]
    public void ResetScene_BackToMain_F5_AndEscape()
    {
        string[] screens = Run("Genera", "NextStepQLearning", "ResetScene", "BackToMain", "Genera", "key F5", "Genera", "key Escape", "DefaultGUI");
        Assert.Equal(Grid(screens[1]), Grid(screens[3]));
        Assert.Equal(("1", ""), (Value(screens[2], "stepTxt"), Value(screens[3], "stepTxt")));
        Assert.Equal("8", Value(screens[4], "sizeXtxt"));
        Assert.Equal("8", Value(screens[6], "sizeXtxt"));
        Assert.Null(Value(screens[6], "stepTxt"));
        // Nine screens means the opening one plus one for each command up to Escape; DefaultGUI,
        // typed after Escape, prints nothing.
        Assert.Equal(9, screens.Length);
    }
}
