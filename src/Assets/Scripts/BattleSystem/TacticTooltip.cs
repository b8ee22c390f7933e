/*
 * Shows a hover tooltip after a delay. SetTooltipText stores the text, and OnPointerEnter starts a
 * coroutine that waits showDelay seconds before filling and showing tooltipPanel. OnPointerExit
 * cancels a pending wait and hides the panel. Nothing is shown while the stored text is empty.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

public class TacticTooltip : MonoBehaviour
{
    [Header("Tooltip Settings")]
    public GameObject tooltipPanel;
    public TextMeshProUGUI tooltipText;
    public float showDelay = 0.5f;
    
    private string tooltipContent = "";
    private Coroutine showTooltipCoroutine;
    
    public void SetTooltipText(string text)
    {
        tooltipContent = text;
    }
    
    public void OnPointerEnter()
    {
        if (!string.IsNullOrEmpty(tooltipContent))
        {
            showTooltipCoroutine = StartCoroutine(ShowTooltipAfterDelay());
        }
    }
    
    public void OnPointerExit()
    {
        if (showTooltipCoroutine != null)
        {
            // Stopping the pending wait keeps a quick enter and exit from showing the panel after
            // the pointer has left.
            StopCoroutine(showTooltipCoroutine);
            showTooltipCoroutine = null;
        }
        
        if (tooltipPanel != null)
        {
            tooltipPanel.SetActive(false);
        }
    }
    
    private System.Collections.IEnumerator ShowTooltipAfterDelay()
    {
        yield return new WaitForSeconds(showDelay);
        
        if (tooltipPanel != null && tooltipText != null)
        {
            tooltipText.text = tooltipContent;
            tooltipPanel.SetActive(true);
        }
    }
}
