/*
 * Fills one Brief Overview row from a department's completed and total scenario counts.
 * ProgressRating turns the counts into a percentage, and that percentage into a star count. The
 * name, percent, cases label and star images are then set from those two values. Each text field
 * is optional and skipped when unassigned. The row's button is only exposed here, so the owner
 * attaches the click handler.
 */
using Dalvania.ScenarioSimplified;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Row in Brief Overview: department name, star rating, completion % and scenarios completed.
/// Clicking the row (Button) opens Department Detail for that department.
/// </summary>
public class DepartmentProgressRowUI : MonoBehaviour
{
    [Header("Text")]
    [SerializeField]
    private TMP_Text departmentNameText;
    [SerializeField]
    private TMP_Text percentText;
    [SerializeField]
    private TMP_Text casesText;

    [Header("Stars")]
    [Tooltip("Five star Images left-to-right. Earned stars are shown; the rest are hidden.")]
    [SerializeField]
    private Image[] starImages;

    [Header("Interaction")]
    [Tooltip("Root Button. MyProgressUI wires this to open Department Detail.")]
    [SerializeField]
    private Button rowButton;

    public Button RowButton => rowButton;

    public void Bind(string departmentName, int completed, int total)
    {
        int percent = ProgressRating.GetCompletionPercent(completed, total);
        int stars = ProgressRating.GetStarCountForPercent(percent);

        if (departmentNameText != null)
        {
            // A null or empty name gives an empty label instead of failing on ToUpperInvariant;
            // invariant casing keeps the label the same on every device culture.
            departmentNameText.text = string.IsNullOrEmpty(departmentName)
                ? string.Empty
                : departmentName.ToUpperInvariant();
        }

        if (percentText != null)
        {
            percentText.text = $"{percent}%";
        }

        if (casesText != null)
        {
            casesText.text = $"{completed} / {total} Cases";
        }

        ApplyStarRating(stars);
    }

    private void ApplyStarRating(int starCount)
    {
        if (starImages == null)
        {
            return;
        }

        for (int i = 0; i < starImages.Length; i++)
        {
            if (starImages[i] == null)
            {
                continue;
            }

            // Stars are shown by index: with starCount 3 and five images, indices 0 to 2 are
            // active and 3 to 4 hidden; a count above the array length shows them all.
            starImages[i].gameObject.SetActive(i < starCount);
        }
    }
}
