/*
 * Shows the slider's value to two decimals in this object's TextMeshPro label, set on Awake and
 * refreshed on each UpdateText call.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SliderText : MonoBehaviour
{
    private TextMeshProUGUI number;
    public Slider sliderUI;


    void Awake()
    {
        number = GetComponent<TextMeshProUGUI>();
        UpdateText();
    }
    public void UpdateText()
    {
        if (number)
        {
            number.text = sliderUI.value.ToString("0.00");
        }
    }
}
