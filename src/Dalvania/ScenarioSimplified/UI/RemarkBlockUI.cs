/*
 * Displays one remark block as either text or an image, choosing by the block's type and falling
 * back to whichever content exists, and hides itself when there is nothing to show.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dalvania.ScenarioSimplified.UI
{
    public class RemarkBlockUI : MonoBehaviour
    {
        [SerializeField] private float defaultImageHeight = 220f;
        [SerializeField] private TextMeshProUGUI text;
        [SerializeField] private Image image;

        [SerializeField] private GameObject textRoot;

        [SerializeField] private GameObject imageRoot;

        [SerializeField] private LayoutElement imageLayoutElement;

        /// <summary>
        /// Shows only the content for the given block type.
        /// </summary>
        public void Setup(ScenarioRemarkBlock block)
        {
            if (block == null)
            {
                gameObject.SetActive(false);
                return;
            }

            // The type decides first: a Text block with text shows text, an Image block with a
            // sprite shows the image.
            bool showText = block.type == RemarkBlockType.Text && !string.IsNullOrEmpty(block.text);
            bool showImage = block.type == RemarkBlockType.Image && block.image != null;

            // Fallback when type not set but content exists
            if (!showText && !showImage)
            {
                showText = !string.IsNullOrEmpty(block.text);
                // Text wins in the fallback, so an Image-type block with no sprite but some text
                // shows the text; at most one of the two is visible.
                showImage = block.image != null && !showText;
            }

            // When a root object is assigned, it is toggled in place of the text or image
            // component's own object.
            if (textRoot != null)
            {
                textRoot.SetActive(showText);
            }
            else if (text != null)
            {
                text.gameObject.SetActive(showText);
            }

            if (imageRoot != null)
            {
                imageRoot.SetActive(showImage);
            }
            else if (image != null)
            {
                image.gameObject.SetActive(showImage);
            }

            if (showText && text != null)
            {
                text.text = block.text;
            }

            if (showImage && image != null)
            {
                image.sprite = block.image;
                image.preserveAspect = true;

                if (imageLayoutElement != null && block.image != null)
                {
                    // Width follows the sprite's aspect at a fixed height: a 400×200 sprite gives
                    // aspect 2, so 220 high and 440 wide with the default height; a zero-height
                    // rect uses aspect 1.
                    float aspect = block.image.rect.height > 0f
                        ? block.image.rect.width / block.image.rect.height
                        : 1f;

                    imageLayoutElement.preferredHeight = defaultImageHeight;
                    if (aspect > 0f)
                    {
                        imageLayoutElement.preferredWidth = defaultImageHeight * aspect;
                    }
                }
            }

            // A block with neither text nor image to show leaves this object inactive.
            gameObject.SetActive(showText || showImage);
        }
    }
}
