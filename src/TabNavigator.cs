/*
 * Moves UI focus to the selectable below the current one when Tab is pressed.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;


public class TabNavigator : MonoBehaviour
{
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            // Does nothing when nothing is selected or nothing lies below. Only legacy InputField
            // targets get a simulated click, which starts typing in them.
            var nextSelectable = EventSystem.current.currentSelectedGameObject?.GetComponent<Selectable>()?.FindSelectableOnDown();
            if (nextSelectable != null)
            {
                var inputField = nextSelectable.GetComponent<InputField>();
                if (inputField != null)  inputField.OnPointerClick(new PointerEventData(EventSystem.current));
                EventSystem.current.SetSelectedGameObject(nextSelectable.gameObject, new BaseEventData(EventSystem.current));
            }
        }
    }
}
