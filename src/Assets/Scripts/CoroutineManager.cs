/*
 * Connects UI buttons and keys to a single learning coroutine on the agent held in the static
 * agent field. The first start, step, jump or play call builds the enumerator, picking the trace
 * variant when DataMenu.withTraccia is set. Later calls stop it, set the agent's mode flags and
 * counters, and start the same enumerator again, so learning resumes where it stopped. Pause stops
 * it, scene loads discard it, and slider changes reach the agent rounded to two decimals.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class CoroutineManager : MonoBehaviour
{
    /// <summary>
    /// Shared with CameraScript; it is cleared before returning to the main menu.
    /// </summary>
    public static Agent agent;
    /// <summary>
    /// Because a C# iterator keeps its position, stopping and restarting this same enumerator
    /// continues the run instead of resetting it.
    /// </summary>
    IEnumerator coroutine;
    bool isPaused = false;
    public TextMeshProUGUI jumpInt;
    public Slider epsilonSlider;
    public Slider alfaSlider;
    public Slider discountSlider;
    public Slider decadimentoSlider;
    public GameObject decadimentoParent;

    private void Start()
    {
        epsilonSlider.value = DataMenu.epsilon;
        alfaSlider.value = DataMenu.alfa;
        discountSlider.value = DataMenu.discount;
        decadimentoSlider.value = DataMenu.decadimento;
        // The decay slider is shown only when traces are in use.
        decadimentoParent.SetActive(DataMenu.withTraccia);
    }

    void Update()
    {
        // Escape stops learning and quits; F5 returns to the main menu.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (coroutine != null)
            {
                StopCoroutine(coroutine);
            }
            Application.Quit();
        }
        if (Input.GetKeyDown(KeyCode.F5))
        {
            if (coroutine != null)
            {
                StopCoroutine(coroutine);
            }
            CoroutineManager.agent = null;
            SceneManager.LoadScene("Scenes/MainMenu");
        }
    }

    public void BackToMain()
    {
        if (coroutine != null)
        {
            StopCoroutine(coroutine);
        }
        CoroutineManager.agent = null;
        SceneManager.LoadScene("Scenes/MainMenu");
    }

    public void Quit()
    {
        if (coroutine != null)
        {
            StopCoroutine(coroutine);
        }

        Application.Quit();
    }

    public void setTimer(float timer)
    {
        agent.setTimer(timer);
    }

    public void StartQLearning()
    {
        if (coroutine == null)
        {
            if (DataMenu.withTraccia)
            {
                coroutine = agent.QLearningTraccia(DataMenu.sizeX, DataMenu.sizeY);
            }
            else
            {
                coroutine = agent.QLearning(DataMenu.sizeX, DataMenu.sizeY);
            }
        }
        else
        {
            StopCoroutine(coroutine);
        }
        agent.step = false;
        agent.stepEpisode = false;
        isPaused = false;
        agent.onlyOneEpisode = false;
        StartCoroutine(coroutine);
    }

    public void PauseQLearning()
    {
        if (coroutine != null)
        {
            StopCoroutine(coroutine);
        }
        isPaused = true;
    }

    public void ResetScene()
    {
        if (coroutine != null)
        {
            StopCoroutine(coroutine);
        }
        // Reloading the scene rebuilds the agent and the grid, so learning starts over.
        SceneManager.LoadScene("Scenes/Maze");
    }

    public void NextStepQLearning()
    {
        if (coroutine == null)
        {
            if (DataMenu.withTraccia)
            {
                coroutine = agent.QLearningTraccia(DataMenu.sizeX, DataMenu.sizeY);
            }
            else
            {
                coroutine = agent.QLearning(DataMenu.sizeX, DataMenu.sizeY);
            }
        }
        else
        {
            StopCoroutine(coroutine);
        }
        agent.step = true;
        agent.stepEpisode = false;
        isPaused = false;
        agent.onlyOneEpisode = false;

        // Allows exactly one step before the inner loop waits again.
        agent.turni = 1;
        StartCoroutine(coroutine);
    }

    public void JumpXEpisodeQLearning(int x)
    {
        if (coroutine == null)
        {
            if (DataMenu.withTraccia)
            {
                coroutine = agent.QLearningTraccia(DataMenu.sizeX, DataMenu.sizeY);
            }
            else
            {
                coroutine = agent.QLearning(DataMenu.sizeX, DataMenu.sizeY);
            }
        }
        else
        {
            StopCoroutine(coroutine);
        }
        agent.stepEpisode = true;
        agent.step = false;
        isPaused = false;
        agent.onlyOneEpisode = false;

        // -1 means the count is read from jumpInt, keeping only ASCII letters, digits and spaces;
        // int.Parse throws if what remains is not a whole number. With empty text the method
        // returns after stopping, which leaves learning paused.
        if (x == -1 && jumpInt.text.CompareTo("") != 0)
        {
            agent.turniEpisode = int.Parse(Regex.Replace(jumpInt.text, "[^a-zA-Z0-9 ]", ""));
        }
        else if (x != -1)
        {
            agent.turniEpisode = x;
        }
        else
        {
            return;
        }

        StartCoroutine(coroutine);
    }

    public void PlayOnlyXEpisodeQLearning(int x)
    {
        if (coroutine == null)
        {
            if (DataMenu.withTraccia)
            {
                coroutine = agent.QLearningTraccia(DataMenu.sizeX, DataMenu.sizeY);
            }
            else
            {
                coroutine = agent.QLearning(DataMenu.sizeX, DataMenu.sizeY);
            }
        }
        else
        {
            StopCoroutine(coroutine);
        }
        agent.stepEpisode = false;
        agent.step = false;
        isPaused = false;
        agent.onlyOneEpisode = true;
        // Plays x animated episodes, then the coroutine idles until it is given more.
        agent.turniEpisode = x;

        StartCoroutine(coroutine);
    }

    public void UpdateAgentParameters()
    {
        // Unity's object test, which is false when agent is unset or destroyed.
        if (agent)
        {
            // Each slider value is rounded to two decimals: 0.456 → 45.6 → 46 → 0.46.
            agent.UpdateParameters(
                Mathf.Round(epsilonSlider.value * 100f) / 100f, 
                Mathf.Round(alfaSlider.value * 100f) / 100f, 
                Mathf.Round(discountSlider.value * 100f) / 100f, 
                Mathf.Round(decadimentoSlider.value * 100f) / 100f);
        }
    }
}
