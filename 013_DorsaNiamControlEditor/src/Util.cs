/*
 * Selects a combo box item by value, and clears the selection when the value is not in the list.
 */
using System;
using System.Windows.Forms;

namespace DorsaNia.mControlEditor
{
    static class Util
    {
        #region Public Method

        public static void SetComboIndex(ComboBox cBox, object item) 
        {
            // Contains and IndexOf compare items with Equals. So the string "5" matches the item
            // "5" but not the number 5. An absent value sets the index to -1, which clears the
            // selection.
            if (cBox.Items.Contains(item))
            {
                cBox.SelectedIndex = cBox.Items.IndexOf(item);
            }
            else
            {
                cBox.SelectedIndex = -1;
            }
        }

        #endregion
    }
}
