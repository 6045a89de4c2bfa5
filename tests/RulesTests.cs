/*
 * Calls the maze generator, the environment and the agent directly inside the test process, on
 * GameObjects built by hand rather than loaded from a scene. It checks the generator's border
 * walls, flood fill and shortest path, then InitBatch's repeatability and move graph, the order of
 * the reward cases, when batch Q-learning stops, and the means that BatchMode logs. BatchMode and
 * its parameter lists are private, so they are reached through reflection. Its log is captured by
 * swapping Console.Error for a StringWriter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// The rules that the jobs rest on, called in-process; the scripts keep static state, so these run one at a time.
public class RulesTests
{
    static Environment NewEnvironment()
    {
        // Builds an Environment with no scene, and wires only its agent field.
        var environment = new GameObject("Environment").AddComponent<Environment>();
        environment.agent = new GameObject("Agent").AddComponent<Agent>();
        return environment;
    }

    [Fact]
    public void LabyrinthGenerator_WallsTheBorder_KeepsTheJoinedCells_AndFindsTheShortestPath()
    {
        bool[,] maze = LabyrinthGenerator.Generate(7, 9);
        for (int x = 0; x < 7; x++)
        {
            // True on every border cell, top and bottom rows here and left and right columns
            // below, is what marks the border as walled.
            Assert.True(maze[x, 0] && maze[x, 8]);
        }
        for (int y = 0; y < 9; y++)
        {
            Assert.True(maze[0, y] && maze[6, y]);
        }

        var cells = new HashSet<(int, int)> { (1, 1), (2, 1), (2, 2), (2, 3), (5, 5), (5, 6) };
        // Starting from (2,2), the four orthogonally joined cells are collected, while (5,5) and
        // (5,6) are cut off. Sorting makes the comparison independent of visiting order.
        Assert.Equal(new[] { (1, 1), (2, 1), (2, 2), (2, 3) }, LabyrinthGenerator.FillPath((2, 2), cells).OrderBy(c => c));

        // the first move tried (NORD) leads the long way round: 4 steps, against 2 by EAST
        var graph = new Dictionary<(int, int, Agent.actions), (int, int)>
        {
            // Maps (x, y, action) to the cell reached. The EAST then NORD route reaches (1,1) in 2
            // moves, against 4 by NORD, NORD, EAST, SUD, so 2 must be returned.
            [(0, 0, Agent.actions.NORD)] = (0, 1), [(0, 1, Agent.actions.NORD)] = (0, 2), [(0, 2, Agent.actions.EAST)] = (1, 2),
            [(1, 2, Agent.actions.SUD)] = (1, 1), [(0, 0, Agent.actions.EAST)] = (1, 0), [(1, 0, Agent.actions.NORD)] = (1, 1),
        };
        Assert.Equal(2, LabyrinthGenerator.MinPath((0, 0), (1, 1), graph));
    }

    [Fact]
    public void InitBatch_SameSeedSameMaze_MovesJoinNeighbours_StartIsNotGoal_MinStepsIsTheShortestPath()
    {
        Environment environment = NewEnvironment();
        environment.InitBatch(12, 10, 31);
        var states = environment.statesList.OrderBy(s => s).ToArray();
        var start = environment.startState;
        var goal = environment.goalState;

        // A second InitBatch with the same size and seed must give the same states, start and
        // goal.
        environment.InitBatch(12, 10, 31);
        Assert.Equal(states, environment.statesList.OrderBy(s => s));
        Assert.Equal((start, goal), (environment.startState, environment.goalState));

        Assert.NotEqual(start, goal);
        Assert.Contains(start, environment.statesList);
        Assert.Contains(goal, environment.statesList);
        foreach (var move in environment.stateGraph)
        {
            var (x, y, action) = move.Key;
            // Every move must join orthogonal neighbours (a Manhattan distance of 1), land on a
            // state, and agree with GetNextState.
            Assert.Equal(1, System.Math.Abs(move.Value.Item1 - x) + System.Math.Abs(move.Value.Item2 - y));
            Assert.Contains(move.Value, environment.statesList);
            Assert.Equal(move.Value, environment.GetNextState((x, y), action));
        }
        Assert.Equal(LabyrinthGenerator.MinPath(start, goal, environment.stateGraph), environment.minSteps);
        Assert.True(environment.minSteps > 0);
    }

    [Fact]
    public void GetReward_GoalThenWallThenStep()
    {
        Environment environment = NewEnvironment();
        environment.InitBatch(10, 10, 5);
        // The asserts below read the arguments as goal 130, step -2 and wall -90.
        environment.setUpRewards(130, -2, -90);
        var goal = environment.goalState;

        // Reaching the goal pays the goal reward even though the state doesn't change. An
        // unchanged state anywhere else counts as a wall, and a real move counts as a step.
        Assert.Equal(130, environment.GetReward(goal, goal, Agent.actions.NORD));
        Assert.Equal(-90, environment.GetReward((1, 1), (1, 1), Agent.actions.SUD));
        Assert.Equal(-2, environment.GetReward((1, 1), (1, 2), Agent.actions.NORD));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void QLearningBatch_LearnsUntilConvergenceTimesEpisodesOfMinSteps(bool withTraccia)
    {
        Environment environment = NewEnvironment();
        environment.InitBatch(8, 8, 7000);
        var parameters = new Dictionary<string, float>
        {
            ["goalReward"] = 100, ["stepReward"] = -5, ["wallReward"] = -70, ["convergenceTimes"] = 4, ["epsilon"] = 0.03f,
            ["discountFactor"] = 1, ["alfa"] = 0.8f, ["decay"] = 0.8f, ["reductionFactor"] = 0.95f,
        };

        // With convergenceTimes at 4, at least 4 episodes must run, and the final episode must
        // take no more than the shortest path.
        int episodes = environment.agent.QLearningBatch(8, 8, withTraccia, parameters);

        Assert.True(episodes >= 4);
        Assert.Equal(episodes, environment.agent.episode);
        Assert.True(environment.agent.passo <= environment.minSteps);
    }

    [Fact]
    public void BatchMode_LogsEachTrial_ThenTheMeanEpisodesWithAndWithoutTraces()
    {
        // one value of each parameter but the traces and their decay: one trial without traces, then three with
        Environment environment = NewEnvironment();
        foreach (string name in new[] { "alfaL", "epsilonL", "sizeL", "goalRL", "wallRL" })
        {
            // Each list is a private float array; keeping only its first element leaves the traces
            // and their decay as the only things that vary.
            FieldInfo field = typeof(Environment).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            field.SetValue(environment, new[] { ((float[])field.GetValue(environment))[0] });
        }
        var log = new StringWriter();
        TextWriter error = Console.Error;
        Console.SetError(log);
        // BatchMode is an iterator, so calling MoveNext until it ends runs the whole batch without
        // a coroutine scheduler.
        var steps = (IEnumerator)typeof(Environment).GetMethod("BatchMode", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(environment, null);
        while (steps.MoveNext())
        {
        }
        // Restores standard error so later output isn't sent to this writer.
        Console.SetError(error);

        float[] episodes = Regex.Matches(log.ToString(), @"numero di episodi: (\d+)").Select(m => float.Parse(m.Groups[1].Value)).ToArray();
        Assert.Equal(4, episodes.Length);
        // Without traces, the mean is that single trial's count. With traces, it is the mean of
        // the other three, formatted the same way the log prints it.
        Assert.Contains("parametro withTraccia0 con una media di: " + episodes[0] + System.Environment.NewLine, log.ToString());
        Assert.Contains("parametro withTraccia1 con una media di: " + (episodes[1] + episodes[2] + episodes[3]) / 3 + System.Environment.NewLine, log.ToString());
    }
}
