/*
 * Shows one tile's four direction labels and arrows. Callers write each label's text, clear every
 * arrow to opaque black with ResetArrows, then tint the chosen arrow red-orange for a greedy
 * choice or green for a random one.
 */
using UnityEngine;
using UnityEngine.UI;

public class Floor : MonoBehaviour
{

    public Text nordQ;
    public Text sudQ;
    public Text eastQ;
    public Text weastQ;

    public Image eastArrow;
    public Image weastArrow;
    public Image nordArrow;
    public Image sudArrow;

    /// <summary>
    /// The three-argument Color constructor leaves alpha at 1, so tinted arrows stay as opaque as
    /// the reset black.
    /// </summary>
    Color greedyArrowColor = new Color(0.866f, 0.254f, 0.141f);
    Color randomArrowColor = new Color(0.27f, 0.949f, 0.282f);


    internal void setNordQ(string qValue)
    {
        nordQ.text = qValue;
    }

    internal void setSudQ(string qValue)
    {
        sudQ.text = qValue;
    }

    internal void setEastQ(string qValue)
    {
        eastQ.text = qValue;
    }

    internal void setWeastQ(string qValue)
    {
        weastQ.text = qValue;
    }

    /// <summary>
    /// The Light methods each overwrite only their own arrow, so call this first or an earlier
    /// highlight stays lit.
    /// </summary>
    internal void ResetArrows()
    {
        eastArrow.color = new Color(0, 0, 0, 1);
        weastArrow.color = new Color(0, 0, 0, 1);
        nordArrow.color = new Color(0, 0, 0, 1);
        sudArrow.color = new Color(0, 0, 0, 1);
    }

    internal void LightEast(bool greedy)
    {
        eastArrow.color = greedy ? greedyArrowColor : randomArrowColor;
    }
    internal void LightWeast(bool greedy)
    {
        weastArrow.color = greedy ? greedyArrowColor : randomArrowColor;
    }
    internal void LightNord(bool greedy)
    {
        nordArrow.color = greedy ? greedyArrowColor : randomArrowColor;
    }
    internal void LightSud(bool greedy)
    {
        sudArrow.color = greedy ? greedyArrowColor : randomArrowColor;
    }

}
