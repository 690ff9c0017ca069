// Stand-in for the game's settings menu (CellMenu): the settings page, its scroll windows, rows,
// buttons and input widgets, as plain state. CM_PageSettings.Setup builds the page as the game
// does: the prefabs it offers, the sidebar, and its stock window, shown.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace CellMenu
{
    public interface iScrollWindowContent { }

    public interface iCellMenuCursorItem
    {
        void SetupCMItem();
    }

    public enum eSettingsSubMenuId { None }

    public enum TooltipPositionType { Overlap }

    public class TooltipInfo
    {
        public TooltipPositionType PositionType;
        public string TooltipHeader;
        public string TooltipText;
        public bool UseTooptip;
    }

    public class CM_Item : MonoBehaviour, iCellMenuCursorItem
    {
        public int ID;
        public UnityEvent m_onBtnPress;
        public Color m_spriteColorOrg, m_spriteColorOut, m_spriteColorOver;
        public float m_spriteAlphaOut = 0.6f, m_spriteAlphaOver = 1f;
        public TextMeshPro[] m_texts;
        public Color[] m_textColorOrg, m_textColorOut, m_textColorOver;
        public float m_textAlphaOut = 0.6f, m_textAlphaOver = 1f;
        private Il2CppSystem.Action<int> _onBtnPressCallback;

        public RectTransform RectTrans => transform as RectTransform;

        public void SetOnBtnPressCallback(Il2CppSystem.Action<int> callback) { _onBtnPressCallback = callback; }

        // What the cursor's click on the item calls.
        public void OnBtnPress() { _onBtnPressCallback?.Invoke(ID); }

        public void OnHoverOut()
        {
            if (m_texts == null || m_textColorOut == null) return;
            for (int i = 0; i < m_texts.Length && i < m_textColorOut.Length; i++)
                if (m_texts[i] != null) m_texts[i].color = m_textColorOut[i];
        }

        public void SetText(string text)
        {
            TextMeshPro t = GetComponentInChildren<TextMeshPro>(true);
            if (t != null) t.text = text;
        }

        // Layers and cursor registration only matter to the game's renderer and cursor.
        public void ForcePopupLayer(bool force, GameObject root) { }
        public void SetupCMItem() { }
    }

    public class CM_SettingsItem : CM_Item, iScrollWindowContent
    {
        public Transform TextMeshRoot;
        public UnityEngine.UI.Image m_background;
        public Transform m_inputAlign;
        public GameObject m_toggleInputPrefab;
        public GameObject m_stringArrayDropdownInputPrefab;
        public GameObject m_colorInputPrefab;
        public GameObject m_enumDropdownInputPrefab;
        public GameObject m_textInputPrefab;
        public TooltipInfo TooltipInfo;
    }

    public class CM_SettingsToggleButton : CM_Item { }

    public class CM_SettingsInputField : CM_Item
    {
        public string m_currentValue;
    }

    public class CM_SettingsStringArrayDropdownButton : CM_Item
    {
        public GameObject m_popupItemPrefab;
        public Transform m_popupWindowAlign;
        public CM_PageSettings m_basePage;
        public CM_ScrollWindow m_popupWindow;
        public TextMeshPro m_currentValue;
        public bool m_isSetup;
        public int m_settingId;
        public object m_receiver;
    }

    public class CM_DropdownButton_StringArray : MonoBehaviour
    {
        public GameObject m_popupItemPrefab;
        public Transform m_popupWindowAlign;
        public CM_PageSettings m_basePage;
        public CM_ScrollWindow m_popupWindow;
        public TextMeshPro m_currentValue;
        public Il2CppStringArray m_strings;
        public Il2CppSystem.Action<int> OnSelectionChanged;
        private int _index;

        public void Setup(CM_PageSettings page, CM_ScrollWindow window, uint id) { m_basePage = page; }
        public void SetStrings(Il2CppStringArray strings) { m_strings = strings; }
        public void SetStartValue(uint index) { _index = (int)index; }
        public void UpdateText()
        {
            if (m_currentValue != null && m_strings != null && _index < m_strings.Length) m_currentValue.text = m_strings[_index];
        }
        public void SetPopupVisible(bool visible) { if (m_popupWindow != null) m_popupWindow.SetVisible(visible); }
        public void CreateAndShowEnumPopup() { SetPopupVisible(true); }
        public void OnBtnPress(iCellMenuCursorItem source) { SetPopupVisible(true); }
    }

    // What GuiLayer.AddRectComp hands back: a component on a rect-transformed object.
    public class RectTransformComp : MonoBehaviour { }

    public class CM_ScrollWindow : RectTransformComp
    {
        public Transform[] m_headers;
        public Transform m_contentContainer;
        public bool m_isSetup;
        private List<iScrollWindowContent> _content = new List<iScrollWindowContent>();
        private List<CM_Item> _nonContent = new List<CM_Item>();

        public void Setup(Transform root) { m_isSetup = true; }
        public void SetSize(Vector2 size) { if (RectTrans != null) RectTrans.sizeDelta = size; }
        // Shows or hides the window's rows; the window and its header stay in place.
        public void SetVisible(bool visible) { m_contentContainer.gameObject.SetActive(visible); }
        private RectTransform RectTrans => transform as RectTransform;

        // Rows move into the content container, stacked top-down in the given order, `spacing` apart.
        public void SetContentItems(Il2CppSystem.Collections.Generic.List<iScrollWindowContent> items, float spacing)
        {
            _content = new List<iScrollWindowContent>();
            float y = 0f;
            for (int i = 0; i < items.Count; i++)
            {
                _content.Add(items[i]);
                if (items[i] is Component c && c.transform is RectTransform rt)
                {
                    rt.SetParent(m_contentContainer);
                    rt.localPosition = new Vector3(0f, y, 0f);
                    y -= rt.sizeDelta.y + spacing;
                }
            }
        }

        public iScrollWindowContent[] ContentItems => _content.ToArray();

        // The stand-in shows every row; nothing scrolls out of view.
        public void UpdateContentItemVisibility() { }

        public void AddNonContentItem(CM_Item item) { _nonContent.Add(item); }
    }

    public class GuiLayer
    {
        public RectTransformComp AddRectComp(GameObject prefab, GuiAnchor anchor, Vector2 position, Transform parent)
        {
            GameObject go = Object.Instantiate(prefab, parent);
            ((RectTransform)go.transform).anchoredPosition = position;
            return go.GetComponent<RectTransformComp>();
        }
    }

    public class CM_PageSettings : MonoBehaviour
    {
        public GameObject m_subMenuButtonPrefab;
        public GameObject m_scrollwindowPrefab;
        public GameObject m_settingsItemPrefab;
        public GuiLayer m_guiLayer;
        public Transform m_movingContentHolder;
        public Il2CppSystem.Collections.Generic.List<CM_ScrollWindow> m_allSettingsWindows;
        public eSettingsSubMenuId m_currentSubMenuId;
        private Transform _sidebar;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup()
        {
            m_guiLayer = new GuiLayer();
            m_allSettingsWindows = new Il2CppSystem.Collections.Generic.List<CM_ScrollWindow>();
            // Prefabs are kept under an inactive holder, out of the live page.
            Transform prefabs = Child(transform, "Prefabs");
            prefabs.gameObject.SetActive(false);
            _sidebar = Child(transform, "Sidebar");
            m_movingContentHolder = Child(transform, "MovingContent");
            m_subMenuButtonPrefab = BuildButtonPrefab(prefabs);
            m_scrollwindowPrefab = BuildWindowPrefab(prefabs);
            m_settingsItemPrefab = BuildItemPrefab(prefabs);

            var stock = m_guiLayer.AddRectComp(m_scrollwindowPrefab, GuiAnchor.MiddleCenter, new Vector2(420f, -200f), m_movingContentHolder).TryCast<CM_ScrollWindow>();
            stock.Setup(transform);
            stock.m_headers[0].GetComponentInChildren<TextMeshPro>().SetText("常规", true);
            m_allSettingsWindows.Add(stock);
            ShowSettingsWindow(stock);
        }

        public CM_Item CreateSingleButton(GameObject prefab, uint id)
        {
            CM_Item item = Object.Instantiate(prefab, _sidebar).GetComponent<CM_Item>();
            item.ID = (int)id;
            return item;
        }

        public void ShowSettingsWindow(CM_ScrollWindow window) { window.SetVisible(true); }
        public void ResetAllInputFields() { }
        public void ResetAllValueHolders() { }

        private static Transform Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent);
            return go.transform;
        }

        private static TextMeshPro Text(Transform parent, string name)
        {
            return Child(parent, name).gameObject.AddComponent<TextMeshPro>();
        }

        private static GameObject BuildButtonPrefab(Transform prefabs)
        {
            Transform root = Child(prefabs, "SubMenuButton");
            root.gameObject.AddComponent<BoxCollider2D>();
            var item = root.gameObject.AddComponent<CM_Item>();
            item.m_texts = new[] { Text(root, "Text") };
            item.m_textColorOrg = new Color[1];
            item.m_textColorOut = new Color[1];
            item.m_textColorOver = new Color[1];
            return root.gameObject;
        }

        private static GameObject BuildWindowPrefab(Transform prefabs)
        {
            Transform root = Child(prefabs, "ScrollWindow");
            var window = root.gameObject.AddComponent<CM_ScrollWindow>();
            Transform header = Child(root, "Header");
            Text(header, "HeaderText");
            window.m_headers = new[] { header };
            window.m_contentContainer = Child(root, "Content");
            return root.gameObject;
        }

        private static GameObject BuildItemPrefab(Transform prefabs)
        {
            Transform root = Child(prefabs, "SettingsItem");
            ((RectTransform)root).sizeDelta = new Vector2(1000f, 50f);
            root.gameObject.AddComponent<BoxCollider2D>();
            var item = root.gameObject.AddComponent<CM_SettingsItem>();
            item.m_background = root.gameObject.AddComponent<UnityEngine.UI.Image>();
            Text(Child(root, "Title"), "TitleText");
            item.m_inputAlign = Child(root, "InputAlign");

            Transform toggle = Child(prefabs, "ToggleInput");
            toggle.gameObject.AddComponent<BoxCollider2D>();
            toggle.gameObject.AddComponent<CM_SettingsToggleButton>();
            Text(toggle, "Text");
            item.m_toggleInputPrefab = toggle.gameObject;

            Transform dropdown = Child(prefabs, "StringArrayDropdown");
            dropdown.gameObject.AddComponent<BoxCollider2D>();
            var wrapper = dropdown.gameObject.AddComponent<CM_SettingsStringArrayDropdownButton>();
            wrapper.m_currentValue = Text(dropdown, "Value");
            wrapper.m_popupWindowAlign = Child(dropdown, "PopupAlign");
            Transform entry = Child(prefabs, "PopupEntry");
            entry.gameObject.AddComponent<BoxCollider2D>();
            Text(entry, "Text");
            wrapper.m_popupItemPrefab = entry.gameObject;
            item.m_stringArrayDropdownInputPrefab = dropdown.gameObject;
            return root.gameObject;
        }
    }
}
