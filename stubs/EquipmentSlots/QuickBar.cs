// Stand-in for the CDEV Equipment Slots mod: the quick bar on the HUD. One widget per quick slot,
// in a row ("QuickSlots") under the HUD's root above the health panel, each (56 x 56) with its
// background "Bkg", the item's "Icon", its key in "Name" and its count in "TimeText".
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CDEV.EquipmentSlots
{
    public static class QuickBar
    {
        public class Widget
        {
            public RectTransform Root;
            internal Image Icon;
            internal TMP_Text Name;
            internal TMP_Text TimeText;
        }

        /// <summary>The widgets of the HUD they were made on; null before it exists.</summary>
        public static Widget[] Widgets;

        private static Hud s_hud;

        internal static void Update(Player player)
        {
            Hud hud = Hud.instance;
            if (hud == null)
            {
                return;
            }
            if (s_hud != hud || Widgets == null || Widgets[0].Root == null)
            {
                Build(hud);
            }
            for (int i = 0; i < Widgets.Length; i++)
            {
                Widget widget = Widgets[i];
                ItemDrop.ItemData item = Plugin.QuickSlot(player, i);
                widget.Icon.enabled = item != null;
                widget.Icon.sprite = item != null && item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null;
                widget.TimeText.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
                widget.Name.text = Plugin.QuickSlotKeys[i].Value.ToString();
            }
        }

        private static void Build(Hud hud)
        {
            s_hud = hud;
            var bottomLeft = Vector2.zero;
            var centre = new Vector2(0.5f, 0.5f);
            RectTransform bar = Ui.Rect("QuickSlots", hud.m_rootObject.transform, bottomLeft, new Vector2(40f, 220f), new Vector2(180f, 56f));
            Widgets = new Widget[Plugin.QuickSlotKeys.Length];
            for (int i = 0; i < Widgets.Length; i++)
            {
                RectTransform root = Ui.Rect("QuickSlot" + (i + 1), bar, bottomLeft, new Vector2(i * 62f, 0f), new Vector2(56f, 56f));
                Image bkg = Ui.Image("Bkg", root, centre, Vector2.zero, new Vector2(56f, 56f));
                bkg.color = new Color(0f, 0f, 0f, 0.5f);
                Widgets[i] = new Widget
                {
                    Root = root,
                    Icon = Ui.Image("Icon", root, centre, Vector2.zero, new Vector2(44f, 44f)),
                    Name = Ui.Text("Name", root, new Vector2(0f, 1f), new Vector2(3f, -2f), new Vector2(50f, 16f), 13f),
                    TimeText = Ui.Text("TimeText", root, new Vector2(0.5f, 0f), new Vector2(0f, 2f), new Vector2(52f, 16f), 14f),
                };
            }
        }
    }
}
