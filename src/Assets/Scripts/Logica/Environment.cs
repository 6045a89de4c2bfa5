/*
 * Builds a grid maze for a Q-learning agent, turns its open cells into a transition graph, and
 * answers the agent's questions about next states, rewards and exploration actions while drawing
 * tiles. Start picks one of two paths. The graphic path (Init) reads settings from DataMenu,
 * places goal and agent objects and renders floor tiles. The batch path is a coroutine: for each
 * combination of listed parameter values it rebuilds the maze with InitBatch, runs
 * Agent.QLearningBatch, and averages the returned episode counts for each parameter value. Both
 * builders follow the same order: generate, collect open cells, pick the goal, keep the cells
 * FillPath returns, wire neighbour moves, pick the start and compute minSteps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using UnityEngine.SceneManagement;


public class Environment : MonoBehaviour
{
    private int sizeX;
    private int sizeY;

    /// <summary>
    /// Grid coordinates (x, y); they are also used as world offsets from this object's position
    /// when spawning.
    /// </summary>
    public (int, int) startState;
    public (int, int) goalState;

    /// <summary>
    /// Set by LabyrinthGenerator.MinPath from start to goal over stateGraph at the end of each
    /// build.
    /// </summary>
    public int minSteps;

    public GameObject floor;
    public Agent agent;
    public GameObject goal;

    public TextMeshProUGUI episodeTxt;
    public TextMeshProUGUI stepTxt;
    public TextMeshProUGUI actionTxt;
    public TextMeshProUGUI nextActionTxt;

    public HashSet<(int, int)> statesList;
    /// <summary>
    /// Holds a move only when it leads into another open cell; a missing key means the move is
    /// blocked, and GetNextState then returns the same cell.
    /// </summary>
    public Dictionary<(int, int, Agent.actions), (int, int)> stateGraph;
    /// <summary>
    /// Both builders create it empty; resetTiles restores the colour and arrows of each cell listed
    /// in it.
    /// </summary>
    public HashSet<(int, int)> visitedThisEpoc;

    /// <summary>
    /// Indexed [x, y] and filled only for open cells by RenderMaze; InitBatch allocates it but
    /// never fills it, so tile methods would find null entries after a batch build.
    /// </summary>
    public GameObject[,] tiles = null;

    public DataMenu dataMenu;

    public enum actions {
        NORD, SUD, EAST, WEAST
    }

    public bool graphicVersion = true;

    // Start is called before the first frame update
    void Start()
    {
        // A single component runs either the interactive maze or the parameter sweep, never both.
        if (graphicVersion) {
            Init();
        } else {
            StartCoroutine(BatchMode());
        }
    }

    /// <summary>
    /// Overwrites only the keys it names, so entries such as seed and convergenceTimes set
    /// beforehand are kept.
    /// </summary>
    private void SetParamsDictToDefault(ref Dictionary<string, float> parameters)
    {
        parameters["sizeX"] = 20;
        parameters["sizeY"] = 20;
        parameters["goalReward"] = 100;
        parameters["stepReward"] = -5;
        parameters["wallReward"] = -70;
        parameters["reductionFactor"] = (0.95f);
        parameters["epsilon"] = (0.01f);
        parameters["alfa"] = (0.8f);
        parameters["withTraccia"] = (1);
        parameters["decay"] = (0.8f);
    }

    /// <summary>
    /// Values swept by BatchMode; a value's position in its array is the index used in the values
    /// key, e.g. alfa 0.8 adds to ("alfa", 1).
    /// </summary>
    float[] alfaL = { 0.6f, 0.8f, 0.95f };
    float[] epsilonL = { 0.03f, 0.05f, 0.07f };
    float[] sizeL = { 10f, 15f, 20f };
    float[] goalRL = { 85, 100, 130 };
    float[] wallRL = { -75, -100, -130 };
    
    float[] decayL = { 0.7f, 0.8f, 0.95f };
    float[] tracciaL = { 0, 1 };
    /// <summary>
    /// Sweeps 3 alfa × 3 epsilon × 3 sizes × 3 goal rewards × 3 wall rewards = 243 combinations.
    /// Each combination gets one run without trace and three with trace (one per decay), so 972
    /// runs: timesND ends at 243 and timesD at 729. It yields after every run so Unity keeps
    /// rendering frames between runs.
    /// </summary>
    private IEnumerator BatchMode()
    {
        var parameters = new Dictionary<string, float>();
        parameters["seed"] = (7000);
        parameters["discountFactor"] = (1);
        parameters["convergenceTimes"] = (5);

        SetParamsDictToDefault(ref parameters);

        // Makes a zero bucket for every parameter key at indices 0–2, including keys that are
        // never swept; buckets still at zero are skipped when printing.
        var values = new Dictionary<(string, int), float>();
        foreach (var param in parameters.Keys)
        {
            for (int i = 0; i < 3; i++)
            {
                values[(param, i)] = 0;
            }
        }
        int timesD = 0;
        int timesND = 0;

        int alfaN = 0;
        foreach (var alfa in alfaL) {
            parameters["alfa"] = alfa;
            int epsilonN = 0;
            foreach (var epsilon in epsilonL) {
                parameters["epsilon"] = epsilon;
                // Size has no index counter, so no per-size average is collected.
                foreach (var size in sizeL) {
                    parameters["sizeX"] = size;
                    parameters["sizeY"] = size;
                    int goalN = 0;
                    foreach (var GoalReward in goalRL) {
                        parameters["goalReward"] = GoalReward;
                        int wallN = 0;
                        foreach (var wallReward in wallRL) {
                            parameters["wallReward"] = wallReward;
                            int tracciaN = 0;
                            foreach (var traccia in tracciaL) {
                                parameters["withTraccia"] = traccia;
                                if (traccia==1) {

                                    int decayN = 0;
                                    foreach (var decay in decayL) {
                                        parameters["decay"] = decay;
                                        // The episode count is added to the bucket of the current
                                        // index for every swept parameter.
                                        var times = StartBatch(ref parameters);
                                        values[("alfa", alfaN)] += times;
                                        values[("epsilon", epsilonN)] += times;
                                        values[("goalReward", goalN)] += times;
                                        values[("wallReward", wallN)] += times;
                                        values[("withTraccia", tracciaN)] += times;
                                        values[("decay", decayN)] += times;
                                        timesD++;
                                        decayN++;
                                        yield return null;
                                    }
                                }
                                else {
                                    // Set to 0 for runs without trace so the logged parameter list
                                    // shows that no decay was used.
                                    parameters["decay"] = 0;
                                    var times = StartBatch(ref parameters);
                                    values[("alfa", alfaN)] += times;
                                    values[("epsilon", epsilonN)] += times;
                                    values[("goalReward", goalN)] += times;
                                    values[("wallReward", wallN)] += times;
                                    values[("withTraccia", tracciaN)] += times;

                                    timesND++;
                                    yield return null;
                                }
                                tracciaN++;
                            }
                               wallN++;
                         }
                        goalN++;
                    }
                }
                epsilonN++;
            }
            alfaN++;
        }

        // Each sum is divided by the number of runs that used that value. withTraccia0 is divided
        // by timesND (243) and withTraccia1 by timesD (729). decay is divided by timesD/3 = 243.
        // Every other parameter is divided by (729+243)/3 = 324, since each of its three values
        // occurs in a third of the runs.
        var result = new StringBuilder();
        foreach (var myKV in values.Keys)
        {
            if (values[myKV] != 0) {
                if (myKV.Item1 == "withTraccia")
                    result.AppendLine("parametro " + myKV.Item1 + myKV.Item2 + " con una media di: " + (values[myKV] / (myKV.Item2 == 0 ? timesND : timesD)));
                else if (myKV.Item1 == "decay")
                    result.AppendLine("parametro " + myKV.Item1 + myKV.Item2 + " con una media di: " + (values[myKV] / (timesD / 3)));
                else
                    result.AppendLine("parametro " + myKV.Item1 + myKV.Item2 + " con una media di: " + (values[myKV] / ((timesD + timesND) / 3)));
              }
        }

        Debug.Log(result);


        yield return null;
    }

    int counterBatchTimes = 0;

    /// <summary>
    /// InitBatch reseeds Random with the fixed seed for every run, so runs with the same size start
    /// from the same random state before the learner runs.
    /// </summary>
    private int StartBatch(ref Dictionary<string, float> parameters)
    {
        InitBatch((int)parameters["sizeX"], (int)parameters["sizeY"], (int)parameters["seed"]);

        int qtimes = agent.QLearningBatch((int)parameters["sizeX"], (int)parameters["sizeY"], parameters["withTraccia"]==1, parameters);
        printResults(qtimes, parameters);
        return qtimes;
    }

    /// <summary>
    /// Logs the run number, episode count and every parameter, then advances counterBatchTimes for
    /// the next log.
    /// </summary>
    private void printResults(int episodes, Dictionary<string, float> parameters) {
        var result = new StringBuilder();

        result.AppendLine("tentativo numero: " + counterBatchTimes);
        result.AppendLine("numero di episodi: " + episodes);
        result.AppendLine("Parametri usati:");
        foreach (var parameter in parameters.Keys)
        {
            result.AppendLine(parameter +": "+ parameters[parameter]);
        }
        Debug.Log(result.ToString());
        counterBatchTimes++;
    }

    internal (int, int) GetStartState() {
        return startState;

    }
 
    /// <summary>
    /// Collects the actions in the same cell whose Q is strictly lower than the Q of the given
    /// action and picks one uniformly. For example, with NORD=2, SUD=5, EAST=1, WEAST=5 and action
    /// SUD, it picks from NORD and EAST. If none is lower, any action may be returned. q must hold
    /// an entry for every action in this cell, or the lookup throws.
    /// </summary>
    internal Agent.actions GetRandomAction(Dictionary<(int, int, Agent.actions), float> q, (int, int, Agent.actions) stateWAction)
    {

        List<Agent.actions> possibleWorse = new List<Agent.actions>();
        for (int i = 0; i< (int)Agent.actions.SIZE; i++) {
            var act = (Agent.actions)i;
            if (q[(stateWAction.Item1,stateWAction.Item2,act)]<q[stateWAction])
                possibleWorse.Add(act);
        }
        if (possibleWorse.Count > 0)
            return possibleWorse[UnityEngine.Random.Range(0, possibleWorse.Count)];
        return GetRandomAction();

    }

    internal Agent.actions GetRandomAction()
    {
        // Random.Range's integer upper bound is exclusive, so the SIZE value itself is never
        // returned.
        return (Agent.actions)UnityEngine.Random.Range(0, (int)Agent.actions.SIZE);
    }

    internal void ResetState((int, int) nextState)
    {
        tiles[nextState.Item1, nextState.Item2].GetComponent<Floor>().ResetArrows();
    }

    /// <summary>
    /// A move with no entry in stateGraph leaves the agent in place, which GetReward then scores as
    /// a wall hit.
    /// </summary>
    public (int, int) GetNextState((int, int) state, Agent.actions action) {
        
        if (stateGraph.ContainsKey((state.Item1, state.Item2, action)))
        {
            return stateGraph[(state.Item1, state.Item2, action)];
        }

        return state;
    }

    /// <summary>
    /// Tints the tile, lights the arrow for the action (greedy is passed on to Floor), and shows
    /// the action name in nextActionTxt.
    /// </summary>
    internal void ColorState((int, int) nextState, Agent.actions action, bool greedy) {
        tiles[nextState.Item1, nextState.Item2].gameObject.GetComponent<SpriteRenderer>().color = new Color(0.874f, 0.494f, 0.905f);
        var floor = tiles[nextState.Item1, nextState.Item2].GetComponent<Floor>();
        switch (action) {
            case Agent.actions.NORD:
                floor.LightNord(greedy);
                nextActionTxt.text = "Nord";
                break;
            case Agent.actions.SUD:
                floor.LightSud(greedy);
                nextActionTxt.text = "Sud";
                break;
            case Agent.actions.EAST:
                floor.LightEast(greedy);
                nextActionTxt.text = "East";
                break;
            case Agent.actions.WEAST:
                floor.LightWeast(greedy);
                nextActionTxt.text = "Weast";
                break;
        }
    }

    float goalReward=100;
    float stepReward=-5;
    float wallReward=-70;

    /// <summary>
    /// The parameter defaults equal the field initializers, so calling it with no arguments
    /// restores the default rewards.
    /// </summary>
    public void setUpRewards(float goalReward = 100, float stepReward = -5, float wallReward = -70)
    {
        this.goalReward = goalReward;
        this.stepReward = stepReward;
        this.wallReward = wallReward;
    }


    /// <summary>
    /// The goal test comes first, so a blocked move taken while standing on the goal still pays
    /// goalReward; otherwise staying in place pays wallReward. With defaults, moving EAST from
    /// (2,3) to an open non-goal (3,3) returns -5.
    /// </summary>
    public float GetReward((int, int) state, (int, int) nextState, Agent.actions action)
    {

        if (nextState == goalState)
            return goalReward;

        if (state == nextState)
            return wallReward;
             
        return stepReward;
    }

    /// <summary>
    /// The start is drawn uniformly from the open cells other than the goal; the build loop
    /// guarantees more than one cell, so the list is never empty. The agent instance is kept in
    /// CoroutineManager.agent, and Agent.env points every agent to this environment.
    /// </summary>
    private void SpawnAgent() {
        var options = new List<(int, int)>(statesList);
        options.Remove(goalState);
        startState = options[UnityEngine.Random.Range(0, options.Count)];
        CoroutineManager.agent = Instantiate(agent, this.transform.position + new Vector3(startState.Item1, startState.Item2, 0) , Quaternion.identity);
        Agent.env = this;
        CoroutineManager.agent.episodeTxt = episodeTxt;
        CoroutineManager.agent.stepTxt = stepTxt;
        
    }

    private void SpawnAgentBatch()
    {
        var options = new List<(int, int)>(statesList);
        options.Remove(goalState);
        startState = options[UnityEngine.Random.Range(0, options.Count)];
        Agent.env = this;
    }

    /// <summary>
    /// Draws the goal from the cells collected so far, before FillPath trims them, and places the
    /// goal object at that cell.
    /// </summary>
    private void SpawnGoal() {
        List<(int, int)> options = new List<(int, int)>(statesList);
        var index = UnityEngine.Random.Range(0, options.Count);
        goalState = options[index];
        Instantiate(goal, this.transform.position + new Vector3(options[index].Item1, options[index].Item2, 0), Quaternion.identity);
    }

    private void SpawnGoalBatch()
    {
        List<(int, int)> options = new List<(int, int)>(statesList);
        var index = UnityEngine.Random.Range(0, options.Count);
        goalState = options[index];
    }


    /// <summary>
    /// Creates a floor object only where maze is false, which after the rebuild means only cells in
    /// statesList.
    /// </summary>
    private void RenderMaze(ref bool [,] maze) {
        for(int x = 0; x < sizeX; x++) {
            for (int y = 0; y < sizeY; y++) {
                if (!maze[x,y]) {
                    tiles[x, y] = Instantiate(floor, this.transform.position + new Vector3(x, y, 0), Quaternion.identity);
                }
            }
        }
    }

    /// <summary>
    /// Writes the Q text and lights the arrow for the action, names it in actionTxt, then gives the
    /// tile the full visited tint (traccia 1).
    /// </summary>
    public void SetTileQWithColors((int, int) states, Agent.actions action, string qValue, bool greedy) {
        var tile = tiles[states.Item1, states.Item2].GetComponent<Floor>();
        switch (action)
        {
            case Agent.actions.NORD:
                tile.setNordQ(qValue);
                tile.LightNord(greedy);
                actionTxt.text = "Nord";
                break;
            case Agent.actions.SUD:
                tile.setSudQ(qValue);
                tile.LightSud(greedy);
                actionTxt.text = "Sud";
                break;
            case Agent.actions.EAST:
                tile.setEastQ(qValue);
                tile.LightEast(greedy);
                actionTxt.text = "East";
                break;
            case Agent.actions.WEAST:
                tile.setWeastQ(qValue);
                tile.LightWeast(greedy);
                actionTxt.text = "Weast";
                break;
        }
        SetVisitedTileColor(states, 1);
    }

    public void SetTileQ((int, int) states, Agent.actions action, string qValue) {
        var tile = tiles[states.Item1, states.Item2].GetComponent<Floor>();
        switch (action)
        {
            case Agent.actions.NORD:
                tile.setNordQ(qValue);
                break;
            case Agent.actions.SUD:
                tile.setSudQ(qValue);
                break;
            case Agent.actions.EAST:
                tile.setEastQ(qValue);
                break;
            case Agent.actions.WEAST:
                tile.setWeastQ(qValue);
                break;
        }
    }

    /// <summary>
    /// traccia 0 gives plain white; any other value blends from white toward the visited tint, and
    /// Color.Lerp clamps t to 0–1, so 0.5 gives a colour halfway.
    /// </summary>
    public void SetVisitedTileColor((int, int) states, float traccia) {
        if (traccia != 0)
            tiles[states.Item1, states.Item2].gameObject.GetComponent<SpriteRenderer>().color = Color.Lerp(new Color(1, 1, 1, 1), new Color(1, 0.81f, 0.62f, 1), traccia);
        else
            tiles[states.Item1, states.Item2].gameObject.GetComponent<SpriteRenderer>().color = new Color(1, 1, 1, 1); 
    }


    public void resetTiles()
    {
        foreach( var state in visitedThisEpoc)
        {
            tiles[state.Item1, state.Item2].gameObject.GetComponent<SpriteRenderer>().color = new Color(1, 1, 1, 1);
            tiles[state.Item1, state.Item2].GetComponent<Floor>().ResetArrows();
        }
    }

    /// <summary>
    /// Same build as Init, but it always seeds Random and creates no GameObjects.
    /// </summary>
    public void InitBatch(int sizeX, int sizeY, int seed) {
        this.sizeX = sizeX;
        this.sizeY = sizeY;
        stateGraph = new Dictionary<(int, int, Agent.actions), (int, int)>();
        statesList = new HashSet<(int, int)>();

        visitedThisEpoc = new HashSet<(int, int)>();

        UnityEngine.Random.InitState(seed);

        bool[,] maze;
        // Repeats until more than one open cell remains, so a start cell distinct from the goal
        // exists.
        do
        {
            maze = LabyrinthGenerator.Generate(sizeX, sizeY);

            tiles = new GameObject[sizeX, sizeY];
            
            for (int x = 0; x < sizeX; x++)
            {
                for (int y = 0; y < sizeY; y++)
                {
                    if (!maze[x, y])
                    {
                        statesList.Add((x, y));
                        
                    }
                }
            }

            SpawnGoalBatch();

            // From here statesList holds only the cells FillPath returns for the goal, and maze is
            // rewritten to match.
            statesList = LabyrinthGenerator.FillPath(goalState, statesList);

            for (int x = 0; x < sizeX; x++)
            {
                for (int y = 0; y < sizeY; y++)
                {
                    maze[x, y] = !statesList.Contains((x, y));
                }
            }
        } while (statesList.Count <= 1);

        // NORD is y+1, SUD y-1, EAST x+1 and WEAST x-1; e.g. with (2,3) and (3,3) both open,
        // stateGraph[(2,3,EAST)] = (3,3).
        foreach (var state in statesList)
        {
            if (statesList.Contains((state.Item1 + 1, state.Item2)))
                stateGraph[(state.Item1, state.Item2, Agent.actions.EAST)] = (state.Item1 + 1, state.Item2);

            if (statesList.Contains((state.Item1 - 1, state.Item2)))
                stateGraph[(state.Item1, state.Item2, Agent.actions.WEAST)] = (state.Item1 - 1, state.Item2);

            if (statesList.Contains((state.Item1, state.Item2 + 1)))
                stateGraph[(state.Item1, state.Item2, Agent.actions.NORD)] = (state.Item1, state.Item2 + 1);

            if (statesList.Contains((state.Item1, state.Item2 - 1)))
                stateGraph[(state.Item1, state.Item2, Agent.actions.SUD)] = (state.Item1, state.Item2 - 1);
        }

        // Must follow the graph build, since MinPath needs both startState and stateGraph.
        SpawnAgentBatch();

        minSteps = LabyrinthGenerator.MinPath(startState, goalState, stateGraph);
    }

    private void Init()
    {
        sizeX = DataMenu.sizeX;
        sizeY = DataMenu.sizeY;
        stateGraph = new Dictionary<(int, int, Agent.actions), (int, int)>();
        statesList = new HashSet<(int, int)>();

        visitedThisEpoc = new HashSet<(int, int)>();

        // With seed -1, Unity's random state is left as it is, so each run gets a different maze.
        if (DataMenu.seed != -1)
            UnityEngine.Random.InitState(DataMenu.seed);

        bool[,] maze;
        do
        {
             maze = LabyrinthGenerator.Generate(sizeX, sizeY);

             tiles = new GameObject[sizeX, sizeY];


             for (int x = 0; x < sizeX; x++)
             {
                 for (int y = 0; y < sizeY; y++)
                 {
                     if (!maze[x, y])
                     {
                         statesList.Add((x, y));

                     }
                 }
             }

             SpawnGoal();

             statesList = LabyrinthGenerator.FillPath(goalState, statesList);

             for (int x = 0; x < sizeX; x++)
             {
                 for (int y = 0; y < sizeY; y++)
                 {
                     maze[x, y] = !statesList.Contains((x, y));
                 }
             }
        } while (statesList.Count <= 1);

        foreach (var state in statesList) {
            if (statesList.Contains((state.Item1 + 1, state.Item2)))
                stateGraph[(state.Item1, state.Item2, Agent.actions.EAST)] = (state.Item1 + 1, state.Item2);

            if (statesList.Contains((state.Item1 - 1, state.Item2)))
                stateGraph[(state.Item1, state.Item2, Agent.actions.WEAST)] = (state.Item1 - 1, state.Item2);

            if (statesList.Contains((state.Item1, state.Item2 + 1)))
                stateGraph[(state.Item1, state.Item2, Agent.actions.NORD)] = (state.Item1, state.Item2 + 1);

            if (statesList.Contains((state.Item1, state.Item2 - 1)))
                stateGraph[(state.Item1, state.Item2, Agent.actions.SUD)] = (state.Item1, state.Item2 - 1);
        }

        SpawnAgent();

        minSteps = LabyrinthGenerator.MinPath(startState, goalState, stateGraph);

        // Runs after the loop, so tiles are created only for the final maze.
        RenderMaze(ref maze);
    }
}
