/*
 * Runs tabular learning of action values for an agent that walks a grid of states supplied by the
 * shared env, in three forms: an animated coroutine with one-step updates, an animated coroutine
 * with per-pair traces, and a synchronous batch run that counts episodes until convergence. Each
 * form fills Q with zeros and gives policy a random action for every state, then repeats episodes:
 * it picks an action with an epsilon chance of exploring, steps through env, and moves Q toward
 * reward plus discountFactor times Q of the next chosen action. GetNextAction and GetPolicyAction
 * make the greedy choice, and UpdatePolicy records it. The coroutines read mode flags and counters
 * that are set from outside between frames, and paint values and colours through env as they go.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Agent : MonoBehaviour
{
    /// <summary>
    /// Grid, rewards and tile drawing, shared by every Agent; it is assigned outside this class and
    /// must be set before any learning method runs.
    /// </summary>
    public static Environment env;
    /// <summary>
    /// For each state, the last greedy action chosen there; it starts random and seeds
    /// GetNextAction.
    /// </summary>
    private Dictionary<(int, int), actions> policy;
    /// <summary>
    /// Action value for each (x, y, action). Only states in env.statesList get entries for the four
    /// movable actions, so a lookup for any other cell throws.
    /// </summary>
    private Dictionary<(int, int, actions), float> Q;
    /// <summary>
    /// Trace for each (x, y, action): set to 1 when that pair is taken, then decayed or cleared
    /// after each step; only the trace variants use it.
    /// </summary>
    private Dictionary<(int, int, actions), float> traccia;
    /// <summary>
    /// Steps still allowed while step is true; each animated step decrements it, and the inner loop
    /// halts at zero until it is set again.
    /// </summary>
    public int turni = 0;
    private float reductionFactor = 0.95f;
    /// <summary>
    /// Single-step mode: steps run only while turni is positive.
    /// </summary>
    public bool step = false;
    /// <summary>
    /// Episode-jump mode: episodes run without per-step waits, and only while turniEpisode is
    /// nonzero.
    /// </summary>
    public bool stepEpisode = false;
    /// <summary>
    /// Play mode for a fixed number of animated episodes, counted by turniEpisode.
    /// </summary>
    public bool onlyOneEpisode = false;
    /// <summary>
    /// Episodes left in jump or play mode; decremented after each finished episode. When it is zero
    /// in those modes, the outer loop only yields a frame at a time.
    /// </summary>
    public int turniEpisode = 0;
    /// <summary>
    /// The learning rate and the settings below are copied from DataMenu when the component is
    /// created, and UpdateParameters can replace them.
    /// </summary>
    private float alfa = DataMenu.alfa;
    private float discountFactor = DataMenu.discount;
    private float epsilon = DataMenu.epsilon;
    private float decadimento = DataMenu.decadimento;
    /// <summary>
    /// Base delay in seconds; each animated step waits timer / 20, so 2 gives 0.1 s, and zero or
    /// less switches to a single fixed-update wait.
    /// </summary>
    private float timer = 2f;
    public int episode = 0;
    public int passo = 0;
    public TextMeshProUGUI episodeTxt;
    public TextMeshProUGUI stepTxt;

    public void setTimer(float timer)
    {
        this.timer = timer;
    }

    /// <summary>
    /// SIZE is not a move: loops use (int)SIZE, which is 4, as the action count.
    /// </summary>
    public enum actions
    {
        NORD,
        SUD,
        EAST,
        WEAST,
        SIZE
    }

    internal IEnumerator QLearning(int sizeX, int sizeY)
    {
        // Values and policy are rebuilt here, so each new enumerator starts learning from scratch.
        Q = new Dictionary<(int, int, actions), float> { };
        policy = new Dictionary<(int, int), actions> { };
        foreach ((int, int) x in env.statesList)
        {
            Q[(x.Item1, x.Item2, actions.NORD)] = 0;
            Q[(x.Item1, x.Item2, actions.SUD)] = 0;
            Q[(x.Item1, x.Item2, actions.EAST)] = 0;
            Q[(x.Item1, x.Item2, actions.WEAST)] = 0;
            policy[(x.Item1, x.Item2)] = env.GetRandomAction();
        }

        while (true)
        {
            // Runs an episode in free mode, or in jump or play mode while episodes remain;
            // otherwise it falls through to the yield below and waits for new counts.
            if ((!stepEpisode && !onlyOneEpisode) || turniEpisode != 0)
            {
                //for each episode
                env.resetTiles();
                (int, int) state = env.GetStartState();
                bool isGreedyBefore = false;
                bool isGreedyNext = false;
                // One world unit per grid cell from the env origin, which matches the deltas
                // MoveAgent applies.
                this.transform.position = env.transform.position + new Vector3(state.Item1, state.Item2);
                env.visitedThisEpoc.Clear();

                // Greedy choice seeded by the policy entry; then Random.Range on floats includes
                // both ends, so epsilon 1 always explores.
                actions action = GetPolicyAction(state);
                actions currentAction = GetNextAction(state, action);
                if (UnityEngine.Random.Range(0f, 1f) <= epsilon)
                {
                    isGreedyBefore = false;
                    currentAction = env.GetRandomAction(Q, (state.Item1, state.Item2, currentAction));
                }
                else
                {
                    isGreedyBefore = true;
                    // A greedy choice that differs from the stored entry replaces it, so policy
                    // follows the best known action.
                    if (currentAction != action)
                    {
                        UpdatePolicy(state, currentAction);
                    }
                }

                bool goal = false;
                float reward = 0;
                float rewardTot = reward;

                (int, int) nextState = state;
                // nextState and nextAction are the pending pair; each step first commits them as
                // state and currentAction, so on the first step the agent stays on the start cell.
                actions nextAction = currentAction;

                env.visitedThisEpoc.Add(nextState);

                passo = 0;
                while (!goal)
                {
                    // In step mode this runs only while turni is positive; otherwise it runs until
                    // the episode ends.
                    while ((turni > 0 || !step) && !goal)
                    {
                        //qui dobbiamo muoverci di posto e aggiorare i valori predittivi
                        MoveAgent(state, nextState);
                        state = nextState;
                        currentAction = nextAction;
                        passo++;
                        updateTexts(passo.ToString(), episode.ToString());
                        nextState = env.GetNextState(state, currentAction);
                        reward = env.GetReward(state, nextState, currentAction);

                        // The next action is chosen in the same way as the first. It is used both
                        // in the update target and as the move on the next step.
                        actions nextBestAction = GetPolicyAction(nextState);
                        nextAction = GetNextAction(nextState, nextBestAction);


                        if (UnityEngine.Random.Range(0f, 1f) <= epsilon)
                        {
                            isGreedyNext = false;
                            nextAction = env.GetRandomAction(Q, (nextState.Item1, nextState.Item2, nextAction));
                        }
                        else
                        {
                            isGreedyNext = true;
                            if (nextAction != nextBestAction)
                            {
                                UpdatePolicy(nextState, nextAction);
                            }
                        }
                        //we update the Q value with the epsilon policy
                        Q[(state.Item1, state.Item2, currentAction)] += alfa * (reward + discountFactor * Q[(nextState.Item1, nextState.Item2, nextAction)] - Q[(state.Item1, state.Item2, currentAction)]);

                        // The update just above uses Q of the action that will actually be taken
                        // next, not the best one. For example, alfa 0.5, reward -1, discountFactor
                        // 0.9, next Q 2 and current Q 0 give 0 + 0.5 × (-1 + 1.8 - 0) = 0.4. The
                        // tile shows the value rounded to one decimal: 1.26 → 12.6 → 13 → 1.3.
                        env.SetTileQWithColors(state, currentAction, (Mathf.Round(Q[(state.Item1, state.Item2, currentAction)] * 10f) / 10f).ToString(), isGreedyBefore);


                        //qui dobbiamo disegnare la visitata di nextState e preparare nextState come prossimo state per il while
                        env.ResetState(nextState);
                        env.ColorState(nextState, nextAction, isGreedyNext);

                        // Waits only in free and play modes; step and jump modes add no per-step
                        // wait, so a jump runs each whole episode inside one frame.
                        if (!step && !stepEpisode && timer > 0)
                        {
                            yield return new WaitForSeconds(timer / 20);
                        }
                        else if (!step && !stepEpisode)
                        {
                            yield return new WaitForFixedUpdate();
                        }
                        env.visitedThisEpoc.Add(nextState);
                        isGreedyBefore = isGreedyNext;

                        // A reward of exactly 100 marks the goal.
                        if (reward == 100)
                        {
                            goal = true;
                        }

                        rewardTot += reward;

                        // With convergence on, an episode whose summed reward drops below
                        // DataMenu.soglia is ended early.
                        if (DataMenu.ConvergenceOn && rewardTot < DataMenu.soglia)
                        {
                            goal = true;
                        }


                        // This also counts down outside step mode; it only gates the loop while
                        // step is true.
                        turni--;
                    }
                    // Yields a frame whenever the inner loop pauses, which keeps the coroutine
                    // alive while it waits for more turni.
                    yield return null;
                }

                if (turniEpisode > 0) turniEpisode--;

                // The learning rate shrinks once per finished episode; 0.5 with factor 0.99
                // becomes 0.495.
                alfa *= DataMenu.reductionFactor;
                episode++;
                updateTexts(passo.ToString(), episode.ToString());

            }
            yield return null;
        }

    }

    /// <summary>
    /// Animated variant with traces: each step's error is spread over every state-action pair in
    /// proportion to that pair's trace.
    /// </summary>
    internal IEnumerator QLearningTraccia(int sizeX, int sizeY)
    {
        Q = new Dictionary<(int, int, actions), float> { };
        traccia = new Dictionary<(int, int, actions), float> { };
        policy = new Dictionary<(int, int), actions> { };
        foreach ((int, int) x in env.statesList)
        {
            Q[(x.Item1, x.Item2, actions.NORD)] = 0;
            Q[(x.Item1, x.Item2, actions.SUD)] = 0;
            Q[(x.Item1, x.Item2, actions.EAST)] = 0;
            Q[(x.Item1, x.Item2, actions.WEAST)] = 0;
            policy[(x.Item1, x.Item2)] = env.GetRandomAction();
        }

        while (true)
        {
            // Traces are cleared at the start of each outer pass, so no credit carries from one
            // episode to the next.
            foreach ((int, int) x in env.statesList)
            {
                traccia[(x.Item1, x.Item2, actions.NORD)] = 0;
                traccia[(x.Item1, x.Item2, actions.SUD)] = 0;
                traccia[(x.Item1, x.Item2, actions.EAST)] = 0;
                traccia[(x.Item1, x.Item2, actions.WEAST)] = 0;
            }
            if ((!stepEpisode && !onlyOneEpisode) || turniEpisode != 0)
            {

                //for each episode
                env.resetTiles();
                (int, int) state = env.GetStartState();
                this.transform.position = env.transform.position + new Vector3(state.Item1, state.Item2);
                env.visitedThisEpoc.Clear();

                actions action = GetPolicyAction(state);
                actions currentAction = GetNextAction(state, action);
                bool isGreedyBefore;
                if (UnityEngine.Random.Range(0f, 1f) <= epsilon)
                {
                    isGreedyBefore = false;
                    currentAction = env.GetRandomAction(Q, (state.Item1, state.Item2, currentAction));
                }
                else
                {
                    isGreedyBefore = true;
                    if (currentAction != action)
                    {
                        UpdatePolicy(state, currentAction);
                    }
                }


                bool goal = false;
                float reward = 0;
                float rewardTot = reward;

                (int, int) nextState = state;
                actions nextAction = currentAction;

                env.visitedThisEpoc.Add(nextState);

                passo = 0;
                while (!goal)
                {
                    while ((turni > 0 || !step) && !goal)
                    {
                        //qui dobbiamo muoverci di posto e aggiorare i valori predittivi
                        MoveAgent(state, nextState);
                        state = nextState;
                        currentAction = nextAction;
                        passo++;
                        updateTexts(passo.ToString(), episode.ToString());
                        nextState = env.GetNextState(state, currentAction);
                        reward = env.GetReward(state, nextState, currentAction);

                        actions nextBestAction = GetPolicyAction(nextState);
                        nextAction = GetNextAction(nextState, nextBestAction);

                        bool isGreedyNext;
                        if (UnityEngine.Random.Range(0f, 1f) <= epsilon)
                        {
                            nextAction = env.GetRandomAction(Q, (nextState.Item1, nextState.Item2, nextAction));
                            isGreedyNext = false;
                        }
                        else
                        {
                            if (nextAction != nextBestAction)
                            {
                                UpdatePolicy(nextState, nextAction);
                            }
                            isGreedyNext = true;
                        }
                        //we update the Q value with the epsilon policy

                        float errore = reward + discountFactor * Q[(nextState.Item1, nextState.Item2, nextAction)] - Q[(state.Item1, state.Item2, currentAction)];
                        Debug.Log(errore);

                        // The taken pair's trace is set to 1, not increased, before the sweep, so
                        // that pair receives the full update.
                        traccia[(state.Item1, state.Item2, currentAction)] = 1;

                        // Every pair's value moves by alfa × errore × trace. After a greedy next
                        // choice each trace is multiplied by decadimento; after exploration all
                        // traces drop to 0, so earlier steps stop receiving credit. With
                        // decadimento 0.9, a pair taken two greedy steps earlier gets weight 0.81
                        // here.
                        foreach ((int, int) x in env.statesList)
                        {
                            // Largest decayed trace among this state's actions, used to shade its
                            // tile; it stays 0 after exploration.
                            float maxValue = 0;
                            for (int i = 0; i < (int)actions.SIZE; i++)
                            {
                                Q[(x.Item1, x.Item2, (actions)i)] += alfa * errore * traccia[(x.Item1, x.Item2, (actions)i)];
                                env.SetTileQ(x, (actions)i, (Mathf.Round(Q[(x.Item1, x.Item2, (actions)i)] * 10f) / 10f).ToString());
                                if (isGreedyNext)
                                {

                                    traccia[(x.Item1, x.Item2, (actions)i)] *= decadimento;
                                    if(maxValue <= traccia[(x.Item1, x.Item2, (actions)i)])
                                    {
                                        maxValue = traccia[(x.Item1, x.Item2, (actions)i)];
                                    }
                                }
                                else
                                {
                                    traccia[(x.Item1, x.Item2, (actions)i)] = 0;
                                }
                            }
                            env.SetVisitedTileColor(x, maxValue);
                        }

                        env.SetTileQWithColors(state, currentAction, (Mathf.Round(Q[(state.Item1, state.Item2, currentAction)] * 10f) / 10f).ToString(), isGreedyBefore);


                        //qui dobbiamo disegnare la visitata di nextState e preparare nextState come prossimo state per il while

                        env.ResetState(nextState);
                        env.ColorState(nextState, nextAction, isGreedyNext);

                        if (!step && !stepEpisode && timer > 0)
                        {
                            yield return new WaitForSeconds(timer / 20);
                        }
                        else if (!step && !stepEpisode)
                        {
                            yield return new WaitForFixedUpdate();
                        }
                        env.visitedThisEpoc.Add(nextState);
                        isGreedyBefore = isGreedyNext;

                        if (reward == 100)
                        {
                            goal = true;
                        }

                        rewardTot += reward;

                        if (DataMenu.ConvergenceOn && rewardTot < DataMenu.soglia)
                        {
                            goal = true;
                        }


                        turni--;
                    }
                    yield return null;
                }

                if (turniEpisode > 0) turniEpisode--;

                alfa *= DataMenu.reductionFactor;
                episode++;
                updateTexts(passo.ToString(), episode.ToString());
            }
            yield return null;
        }

    }

    /// <summary>
    /// Replaces the settings mid-run; the new alfa also overrides the per-episode reductions made
    /// so far.
    /// </summary>
    internal void UpdateParameters(float epsilon, float alfa, float discountFactor, float decadimento)
    {
        this.epsilon = epsilon;
        this.alfa = alfa;
        this.discountFactor = discountFactor;
        this.decadimento = decadimento;
    }

    public void updateTexts(string step, string episode)
    {
        episodeTxt.text = episode;
        stepTxt.text = step;
    }

    /// <summary>
    /// Shifts by the cell difference, so a move into the same cell leaves the agent in place.
    /// </summary>
    private void MoveAgent((int, int) state, (int, int) nextState)
    {
        transform.position += new Vector3(nextState.Item1 - state.Item1, nextState.Item2 - state.Item2);
    }

    /// <summary>
    /// Overwrites the policy entry for that state with the given action.
    /// </summary>
    private void UpdatePolicy((int, int) nextState, actions nextAction)
    {
        policy[nextState] = nextAction;
    }

    /// <summary>
    /// Starts from the given action and its value, and switches only to an action with a strictly
    /// higher value. So the given action wins any tie with it, and otherwise the highest value in
    /// enum order is kept. With values NORD 1, SUD 3, EAST 3, WEAST 0, policy NORD returns SUD and
    /// policy EAST returns EAST. The state must be in Q, or the first lookup throws.
    /// </summary>
    private actions GetNextAction((int, int) state, actions action)
    {
        List<actions> actionsList = new List<actions>();
        actionsList.Add(action);
        float bestValue = Q[(state.Item1, state.Item2, action)];
        for(int i = 0; i < (int)actions.SIZE; i++)
        {
            if (Q.ContainsKey((state.Item1, state.Item2, (actions)i)))
            {
                if (Q[(state.Item1, state.Item2, (actions)i)] > bestValue)
                {
                    if (Q[(state.Item1, state.Item2, (actions)i)] > bestValue)
                    {
                        bestValue = Q[(state.Item1, state.Item2, (actions)i)];
                        actionsList.Clear();
                        actionsList.Add((actions)i);
                    }
                    else if (Q[(state.Item1, state.Item2, (actions)i)] == bestValue)
                    {
                        actionsList.Add((actions)i);
                    }
                }
            }
        }
        return actionsList[UnityEngine.Random.Range(0, actionsList.Count)];
    }

    /// <summary>
    /// Throws for a state with no policy entry, that is, one not in env.statesList.
    /// </summary>
    private actions GetPolicyAction((int, int) state)
    {

        return policy[state];
    }

    /// <summary>
    /// Runs episodes without drawing or waiting until convergenceTimes consecutive episodes each
    /// take at most env.minSteps steps, then returns how many episodes ran. Every key read from
    /// parameters must be present. For example, with minSteps 9 and convergenceTimes 3, step counts
    /// 12, 9, 8, 9 give convergence 0, 1, 2, 3, and the method returns 4.
    /// </summary>
    internal int QLearningBatch(int sizeX, int sizeY, bool withTraccia, Dictionary<string, float> parameters)
    {
        env.setUpRewards(parameters["goalReward"], parameters["stepReward"], parameters["wallReward"]);
        int convergence = 0;
        episode = 0;
        Q = new Dictionary<(int, int, actions), float> { };
        traccia = new Dictionary<(int, int, actions), float> { };
        policy = new Dictionary<(int, int), actions> { };
        foreach ((int, int) x in env.statesList)
        {
            Q[(x.Item1, x.Item2, actions.NORD)] = 0;
            Q[(x.Item1, x.Item2, actions.SUD)] = 0;
            Q[(x.Item1, x.Item2, actions.EAST)] = 0;
            Q[(x.Item1, x.Item2, actions.WEAST)] = 0;
            policy[(x.Item1, x.Item2)] = env.GetRandomAction();
        }


        while (convergence < parameters["convergenceTimes"])
        {
            foreach ((int, int) x in env.statesList)
            {
                traccia[(x.Item1, x.Item2, actions.NORD)] = 0;
                traccia[(x.Item1, x.Item2, actions.SUD)] = 0;
                traccia[(x.Item1, x.Item2, actions.EAST)] = 0;
                traccia[(x.Item1, x.Item2, actions.WEAST)] = 0;
            }
            //for each episode
            (int, int) state = env.GetStartState();

            actions action = GetPolicyAction(state);
            actions currentAction = GetNextAction(state, action);
            if (UnityEngine.Random.Range(0f, 1f) <= parameters["epsilon"])
            {
                currentAction = env.GetRandomAction(Q, (state.Item1, state.Item2, currentAction));
            }
            else
            {
                if (currentAction != action)
                {
                    UpdatePolicy(state, currentAction);
                }
            }


            bool goal = false;

            (int, int) nextState = state;
            actions nextAction = currentAction;

            passo = 0;
            while (!goal)
            {
                state = nextState;
                currentAction = nextAction;
                passo++;

                nextState = env.GetNextState(state, currentAction);
                float reward = env.GetReward(state, nextState, currentAction);

                actions nextBestAction = GetPolicyAction(nextState);
                nextAction = GetNextAction(nextState, nextBestAction);

                bool isGreedyNext;
                if (UnityEngine.Random.Range(0f, 1f) <= parameters["epsilon"])
                {
                    nextAction = env.GetRandomAction(Q, (nextState.Item1, nextState.Item2, nextAction));
                    isGreedyNext = false;
                }
                else
                {
                    if (nextAction != nextBestAction)
                    {
                        UpdatePolicy(nextState, nextAction);
                    }
                    isGreedyNext = true;
                }
                //we update the Q value with the epsilon policy
                float errore = reward + parameters["discountFactor"] * Q[(nextState.Item1, nextState.Item2, nextAction)] - Q[(state.Item1, state.Item2, currentAction)];
                // With traces the error is spread over all pairs, as in QLearningTraccia; without
                // them only the taken pair moves.
                if (withTraccia)
                {
                    traccia[(state.Item1, state.Item2, currentAction)] = 1;
                    foreach ((int, int) x in env.statesList)
                    {
                        for (int i = 0; i < (int)actions.SIZE; i++)
                        {
                            Q[(x.Item1, x.Item2, (actions)i)] += parameters["alfa"] * errore * traccia[(x.Item1, x.Item2, (actions)i)];
                            if (isGreedyNext)
                            {

                                traccia[(x.Item1, x.Item2, (actions)i)] *= parameters["decay"];
                            }
                            else
                            {
                                traccia[(x.Item1, x.Item2, (actions)i)] = 0;
                            }
                        }
                    }
                }
                else
                {
                    Q[(state.Item1, state.Item2, currentAction)] += parameters["alfa"] * errore;
                }


                //qui dobbiamo preparare nextState come prossimo state per il while
                if (nextState == env.goalState)
                {
                    // Here an episode ends on reaching env.goalState, not on a reward value.
                    goal = true;
                }
            }

            episode++;

            // Any longer episode resets the streak to zero.
            if (passo <= env.minSteps)
                convergence++;
            else
                convergence = 0;

            alfa *= parameters["reductionFactor"];

        }
        return episode;
    }
}
