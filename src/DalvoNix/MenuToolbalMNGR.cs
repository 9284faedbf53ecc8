using System.Xml;
using outl = Microsoft.Office.Interop.Outlook;
using office = Microsoft.Office.Core;

namespace DalvoNix
{
    public partial class MenuToolbalMNGR
    {
        /// <summary>
        /// Builds the menu and toolbar of outlookUI in the explorer; closing the explorer saves the
        /// toolbar placement and removes them.
        /// </summary>
        internal static MenuToolbalMNGR Create(outl.Explorer explorer, XmlDocument outlookUI)
        {
            MenuToolbalMNGR mngr = new MenuToolbalMNGR();
            mngr.myExplorerObj = explorer;
            ((outl.ExplorerEvents_10_Event)explorer).Close += mngr.Explorer_close;
            mngr.CreateMe(outlookUI);
            return mngr;
        }

        /// <summary>
        /// Creates one control of the XML. Controls switched off in the settings are skipped; the
        /// label and hint from the ini win over the XML's label.
        /// </summary>
        void CreateBarNode(office.CommandBar bar, XmlNode node, bool inMenu)
        {
            string id = GetXmlElementAttr(node, "id");
            if (!ShouldCreateControl(id))
                return;
            bool hasLabel, hasHint;
            string text = GetMenuLabel(id, out hasLabel);
            if (!hasLabel)
                text = GetXmlElementAttr(node, "label");
            string hint = GetMenuHint(id, out hasHint);

            office.CommandBarControl cntrl = null;
            office.CommandBarButton btn = null;
            office.CommandBarComboBox cmb = null;
            stdole.IPictureDisp img = null, mask = null;
            switch (node.Name)
            {
                case "button":
                    CreateButton(bar, node, id, GetXmlElementAttr(node, "image"), text, hasHint, hint, ref cntrl, ref btn, ref img, ref mask);
                    btn.Click += OnButtonClicked;
                    break;
                case "toggleButton":
                    CreateToggleButton(bar, node, id, text, hasHint, hint, btn);
                    break;
                case "menu":
                    CreateMenuButton(bar, node, text, hasHint, hint, cntrl);
                    break;
                case "comboBox":
                    CreateCombobox(bar, node, text, hasHint, hint, ref cntrl, ref cmb);
                    cmb.Change += OnComboChanged;
                    break;
                case "dropDown":
                    CreateDropDown(bar, node, hasHint, hint, ref cntrl, ref cmb);
                    cmb.Change += OnComboChanged;
                    break;
                case "editBox":
                    CreateEditBox(bar, node, hasHint, hint, ref cntrl, ref cmb);
                    cmb.Change += OnComboChanged;
                    break;
            }
        }
    }
}
