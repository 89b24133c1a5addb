/*
 * Fills one read-only Department Detail row from a scenario's correct answer count and question
 * total. ProgressRating turns the counts into a percentage and a star count. The name, percent and
 * questions labels and the star images are then set from them, and each unassigned text field is
 * skipped.
 */
using Dalvania.ScenarioSimplified;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Read-only row in Department Detail: scenario name, star rating, percentage, and question progress.
/// </summary>
public class ScenarioProgressRowUI : MonoBehaviour
{
    [Header("Text")]
    [SerializeField]
    private TMP_Text scenarioNameText;
    [SerializeField]
    private TMP_Text percentText;
    [SerializeField]
    private TMP_Text questionsText;

    [Header("Stars")]
    [Tooltip("Five star Images left-to-right. Earned stars are shown; the rest are hidden.")]
    [SerializeField]
    private Image[] starImages;

    public void Bind(string scenarioName, int correct, int total)
    {
        int percent = ProgressRating.GetCompletionPercent(correct, total);
        int stars = ProgressRating.GetStarCountForPercent(percent);

        if (scenarioNameText != null)
        {
            // A null or empty title gives an empty label instead of failing on ToUpperInvariant;
            // invariant casing keeps the label the same on every device culture.
            scenarioNameText.text = string.IsNullOrEmpty(scenarioName)
                ? string.Empty
                : scenarioName.ToUpperInvariant();
        }

        if (percentText != null)
        {
            percentText.text = $"{percent}%";
        }

        if (questionsText != null)
        {
            questionsText.text = $"{correct} / {total} Questions";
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

            // Images with index below starCount are shown: for 2 stars, images 0 and 1 appear and
            // the rest hide; null entries are skipped without shifting the count.
            starImages[i].gameObject.SetActive(i < starCount);
        }
    }
}
