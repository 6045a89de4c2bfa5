/*
 * Keeps the maze learner's run settings in static fields, because Environment.Init reads sizeX,
 * sizeY and seed from here after the menu scene has been replaced. It also saves them in
 * PlayerPrefs and copies them to and from the menu's input fields, sliders and toggles. On Start,
 * saved values are loaded first and then pushed into the widgets. ParseAndSave and Genera read the
 * widgets back into the statics and save them, and Genera then loads the maze scene. LoadGame has
 * to run before ReloadGUI, or the widgets would show the field initializers instead of the saved
 * settings.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;

public class DataMenu : MonoBehaviour
{
    public static int sizeX = 8;
    public static int sizeY = 8;
    /// <summary>
    /// -1 means no fixed seed: Environment.Init calls Random.InitState only when seed is not -1,
    /// and an empty seed box sets -1.
    /// </summary>
    public static int seed = 1000;
    public static float epsilon = 0.01f;
    public static float alfa = 0.8f;
    public static float discount = 1f;
    public static float decadimento = 0.8f;
    public static float reductionFactor = 1f;
    internal static bool fromTxt = false;
    public static bool withTraccia =false;
    /// <summary>
    /// Has no initializer, so it is 0 until LoadGame or a non-empty threshold box sets it.
    /// </summary>
    public static float soglia;
    /// <summary>
    /// Readable from anywhere, but only code in this assembly can set it.
    /// </summary>
    public static bool ConvergenceOn { get; internal set; } = false;

    public TMP_InputField sizeXtxt;
    public TMP_InputField sizeYtxt;
    public TMP_InputField seedTxt;
    public TMP_InputField sogliaTxt;
    public Slider epsilonSlider;
    public Slider alfaSlider;
    public Slider discountSlider;
    public Slider decadimentoSlider;
    public Slider reductionFactorSlider;

    public Toggle toggleConvergenza;
    public Toggle toggleTraccia;

    // Start is called before the first frame update
    void Start()
    {
        // Must come before ReloadGUI so the widgets show the stored values rather than the
        // initializers.
        LoadGame();

        ReloadGUI();
    }


    public void ReloadGUI()
    {
        // Only sizeXtxt is checked; when it is unassigned the whole refresh is skipped, and the
        // other references are used without a check of their own.
        if (sizeXtxt != null) {
            sizeXtxt.text = sizeX.ToString();
            sizeYtxt.text = sizeY.ToString();
            seedTxt.text = seed.ToString();
            // ToString uses the current culture, so the box may show a comma as decimal separator;
            // the parsing methods turn commas into dots before parsing with the invariant culture.
            sogliaTxt.text = soglia.ToString();
            epsilonSlider.value = epsilon;
            alfaSlider.value = alfa;
            discountSlider.value = discount;
            toggleConvergenza.isOn = ConvergenceOn;
            decadimentoSlider.value = decadimento;
            toggleTraccia.isOn = withTraccia;
            reductionFactorSlider.value = reductionFactor;

        }
    }

    /// <summary>
    /// Fills only the widgets, not the statics or PlayerPrefs; the values take effect after
    /// ParseAndSave or Genera reads them back.
    /// </summary>
    public void DefaultGUI()
    {
        if (sizeXtxt != null)
        {
            sizeXtxt.text = 10.ToString();
            sizeYtxt.text = 10.ToString();
            seedTxt.text = (-1).ToString();
            sogliaTxt.text = (-50000f).ToString();
            epsilonSlider.value = (0.05f);
            alfaSlider.value = (0.9f);
            discountSlider.value = (1f);
            toggleConvergenza.isOn = false;
            decadimentoSlider.value = (0.95f);
            toggleTraccia.isOn = false;
            reductionFactorSlider.value = (1f);

        }
    }
    public void Quit()
    {
        Application.Quit();
    }

    /// <summary>
    /// Each static goes under its own key, and booleans are stored as 1 or 0; PlayerPrefs.Save
    /// writes them to storage immediately.
    /// </summary>
    public static void SaveGame()
    {
        PlayerPrefs.SetInt("SavedSizeX", sizeX);
        PlayerPrefs.SetInt("SavedSizeY", sizeY);
        PlayerPrefs.SetInt("SavedSeed", seed);
        PlayerPrefs.SetFloat("SavedEpsilon", epsilon);
        PlayerPrefs.SetFloat("SavedAlfa", alfa);
        PlayerPrefs.SetFloat("SavedDiscount", discount);
        PlayerPrefs.SetFloat("SavedSoglia", soglia);
        PlayerPrefs.SetFloat("SavedDecadimento", decadimento);
        PlayerPrefs.SetFloat("SavedReductionFactor", reductionFactor);
        PlayerPrefs.SetInt("SavedConvergenza", ConvergenceOn ? 1 : 0);
        PlayerPrefs.SetInt("SavedTraccia", withTraccia ? 1 : 0);

        PlayerPrefs.Save();
    }

    public void ParseAndSave()
    {
        // An empty size box aborts before anything changes, so the statics and the saved data stay
        // as they were; non-numeric text makes int.Parse throw instead.
        if (sizeXtxt.text.CompareTo("") == 0 || sizeYtxt.text.CompareTo("") == 0)
            return;

        sizeX = int.Parse(sizeXtxt.text);
        sizeY = int.Parse(sizeYtxt.text);
        // The slider value is rounded to two decimals by formatting and reparsing, e.g. 0.8349
        // becomes "0.83" and then 0.83; on a comma-decimal culture the text "0,83" is converted to
        // "0.83" first.
        epsilon = float.Parse(epsilonSlider.value.ToString("0.00").Replace(",", "."), CultureInfo.InvariantCulture);
        alfa = float.Parse(alfaSlider.value.ToString("0.00").Replace(",", "."), CultureInfo.InvariantCulture);
        discount = float.Parse(discountSlider.value.ToString("0.00").Replace(",", "."), CultureInfo.InvariantCulture);
        decadimento = float.Parse(decadimentoSlider.value.ToString("0.00").Replace(",", "."), CultureInfo.InvariantCulture);
        reductionFactor = float.Parse(reductionFactorSlider.value.ToString("0.00").Replace(",", "."), CultureInfo.InvariantCulture);
        // An empty seed box stores -1, which turns off fixed seeding in the maze scene.
        if (seedTxt.text.CompareTo("") != 0)
            seed = int.Parse(seedTxt.text);
        else
            seed = -1;

        // An empty threshold box leaves soglia at its previous value rather than resetting it.
        if (sogliaTxt.text.CompareTo("") != 0)
            soglia = float.Parse(sogliaTxt.text.Replace(",", "."), CultureInfo.InvariantCulture);
        ConvergenceOn = toggleConvergenza.isOn;
        withTraccia = toggleTraccia.isOn;
        SaveGame();

    }

    /// <summary>
    /// Only SavedSizeX is tested; any other key that is missing reads as PlayerPrefs' default of 0.
    /// </summary>
    public static void LoadGame()
    {
        if (PlayerPrefs.HasKey("SavedSizeX"))
        {
            sizeX = PlayerPrefs.GetInt("SavedSizeX");
            sizeY = PlayerPrefs.GetInt("SavedSizeY");
            seed = PlayerPrefs.GetInt("SavedSeed");
            epsilon = PlayerPrefs.GetFloat("SavedEpsilon");
            alfa = PlayerPrefs.GetFloat("SavedAlfa");
            discount = PlayerPrefs.GetFloat("SavedDiscount");
            soglia = PlayerPrefs.GetFloat("SavedSoglia");
            decadimento = PlayerPrefs.GetFloat("SavedDecadimento");
            reductionFactor= PlayerPrefs.GetFloat("SavedReductionFactor");
            ConvergenceOn = PlayerPrefs.GetInt("SavedConvergenza") == 1;
            withTraccia = PlayerPrefs.GetInt("SavedTraccia") == 1;
        }
    }

    /// <summary>
    /// Same read-and-save steps as ParseAndSave, followed by loading the maze scene; an empty size
    /// box leaves the menu scene in place.
    /// </summary>
    public void Genera() {
        if (sizeXtxt.text.CompareTo("") == 0 || sizeYtxt.text.CompareTo("") == 0)
            return;

        sizeX = int.Parse(sizeXtxt.text);
        sizeY = int.Parse(sizeYtxt.text);
        epsilon = float.Parse(epsilonSlider.value.ToString("0.00").Replace(",", "."), CultureInfo.InvariantCulture);
        alfa = float.Parse(alfaSlider.value.ToString("0.00").Replace(",", "."), CultureInfo.InvariantCulture);
        discount = float.Parse(discountSlider.value.ToString("0.00").Replace(",", "."), CultureInfo.InvariantCulture);
        decadimento = float.Parse(decadimentoSlider.value.ToString("0.00").Replace(",", "."), CultureInfo.InvariantCulture);
        reductionFactor = float.Parse(reductionFactorSlider.value.ToString("0.00").Replace(",", "."), CultureInfo.InvariantCulture);
        if (seedTxt.text.CompareTo("") != 0)
            seed = int.Parse(seedTxt.text);
        else
            seed = -1;
        
        
        if (sogliaTxt.text.CompareTo("") != 0)
            soglia = float.Parse(sogliaTxt.text.Replace(",", "."), CultureInfo.InvariantCulture);
        ConvergenceOn = toggleConvergenza.isOn;
        withTraccia = toggleTraccia.isOn;
        SaveGame();

        // Runs after SaveGame, so the statics already hold the new values when Environment.Start
        // in the loaded scene reads them.
        SceneManager.LoadScene("Scenes/Maze");
    }

    internal static float sogliaBassa;
}
