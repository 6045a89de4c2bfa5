/*
 * Builds a wall grid, finds the cells reachable from a start cell, and counts the fewest steps
 * between two states. All three methods use breadth-first search or array passes with no shared
 * state, so they can be called in any order.
 */
using System.Collections.Generic;
using UnityEngine;


public static class LabyrinthGenerator
{

    public static bool[,] Generate(int sizeX, int sizeY)
    {
        bool[,] cells = new bool[sizeX, sizeY];

        for (int x = 0; x < sizeX; x++)
        {
            for (int y = 0; y < sizeY; y++)
            {
                if (x == 0 || y == 0 || x == sizeX - 1 || y == sizeY - 1)
                {
                    cells[x, y] = true;
                } else
                {
                    // Only even interior coordinates can hold a pillar, and each is kept with
                    // chance 0.9. In a 7x7 grid the candidates are (2,2), (2,4), (4,2) and (4,4).
                    if (x % 2 == 0 && y % 2 == 0 && Random.value > 0.1)
                    {
                        cells[x, y] = true;
                        // dirX is 0 half the time, otherwise -1 or +1. When it is 0, dirY is -1 or
                        // +1, so exactly one neighbour is walled. Because a pillar's x and y are
                        // at least 2 and at most size-2, that neighbour stays inside the array.
                        int dirX = Random.value < 0.5 ? 0 : (Random.value < 0.5 ? -1: 1);
                        int dirY = ((dirX != 0) ? 0 : (Random.value < 0.5 ? -1: 1));
                        cells[x + dirX, y + dirY] = true;
                    }
                }
            }
        }
        return cells;
    }


    public static HashSet<(int, int)> FillPath((int, int) start, HashSet<(int,int)> stateList)
    {

        HashSet<(int, int)> path = new HashSet<(int, int)>();

        Queue<(int, int)> q = new Queue<(int, int)>();
        q.Enqueue(start);

        // A cell is removed from stateList when it is queued, which marks it visited. The caller's
        // set is used up and ends with only the cells not joined to start.
        stateList.Remove(start);
        path.Add(start);

        while (q.Count > 0)
        {
            (int, int) cur = q.Dequeue();

            if (stateList.Contains((cur.Item1 + 1, cur.Item2)))
            {
                q.Enqueue((cur.Item1 + 1, cur.Item2));
                stateList.Remove((cur.Item1 + 1, cur.Item2));
                path.Add((cur.Item1 + 1, cur.Item2));
            }
            if (stateList.Contains((cur.Item1 - 1, cur.Item2)))
            {
                q.Enqueue((cur.Item1 - 1, cur.Item2));
                stateList.Remove((cur.Item1 - 1, cur.Item2));
                path.Add((cur.Item1 - 1, cur.Item2));
            }
            if (stateList.Contains((cur.Item1, cur.Item2 + 1)))
            {
                q.Enqueue((cur.Item1, cur.Item2 + 1));
                stateList.Remove((cur.Item1, cur.Item2 + 1));
                path.Add((cur.Item1, cur.Item2 + 1));
            }
            if (stateList.Contains((cur.Item1, cur.Item2 - 1)))
            {
                q.Enqueue((cur.Item1, cur.Item2 - 1));
                stateList.Remove((cur.Item1, cur.Item2 - 1));
                path.Add((cur.Item1, cur.Item2 - 1));
            }


        }
        return path;
    }

    public static int MinPath((int, int) start, (int, int) goal, Dictionary<(int, int, Agent.actions), (int, int)> stateGraph)
    {

        // Each transition is removed from this copy once it is followed, so it is expanded only
        // once and the caller's graph is left unchanged.
        Dictionary<(int, int, Agent.actions), (int, int)> tempGraph = new Dictionary<(int, int, Agent.actions), (int, int)>(stateGraph);

        Queue<(int, int, int)> q = new Queue<(int, int, int)>();
        q.Enqueue((start.Item1, start.Item2, 0));

        (int,int,int) cur;
        // Each entry carries its step count, so the first entry that reaches goal holds the
        // minimum: start→A→goal returns 2, and start==goal returns 0. If goal can't be reached,
        // the queue runs empty and Dequeue throws.
        do
        {
            cur = q.Dequeue();

            if(cur.Item1 != goal.Item1 || cur.Item2 != goal.Item2)
            {
                for (int i = 0; i < (int)Agent.actions.SIZE; i++)
                {
                    Agent.actions act = (Agent.actions)i;
                    if (tempGraph.ContainsKey((cur.Item1, cur.Item2, act)))
                    {
                        (int, int) newState = tempGraph[(cur.Item1, cur.Item2, act)];
                        q.Enqueue((newState.Item1, newState.Item2, (cur.Item3 + 1)));
                        tempGraph.Remove((cur.Item1, cur.Item2, act));
                    }
                }
            }

        } while (cur.Item1 != goal.Item1 || cur.Item2 != goal.Item2);
        return cur.Item3;
    }



}
