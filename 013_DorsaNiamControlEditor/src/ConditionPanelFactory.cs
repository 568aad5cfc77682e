/*
 * Turns a condition type name into a Panel. The name is parsed case-insensitively into
 * ETrigConditionType. If parsing fails, an error box is shown and null is returned. In the switch,
 * every listed case only breaks, so any name that parses yields the same new empty Panel.
 */
using System;
using System.Windows.Forms;

using DorsaNia.mHome.Api;

namespace DorsaNia.mControlEditor
{
    public static class ConditionPanelFactory
    {
        public static Panel CreatePanel(string type)
        {
            ETrigConditionType trig;

            try
            {
                // Parsing ignores case, so "TRIGCOND_SUN" gives trigCond_sun. A numeric string
                // also parses, even when it matches no named value.
                trig = (ETrigConditionType)Enum.Parse(typeof(ETrigConditionType), type, true);
            }
            catch
            {
                // Null, empty and unrecognised names all end here, because Enum.Parse throws for
                // each of them.
                MessageBox.Show("Unknown condition type: " + type, "Error");
                return null;
            }

            Panel cPanel = new Panel();

            switch(trig)
            {
                case ETrigConditionType.trigCond_unknown:
                    break;
                case ETrigConditionType.trigCond_dateTime:
                    break;
                case ETrigConditionType.trigCond_horometer:
                    break;
                case ETrigConditionType.trigCond_interval:
                    break;
                case ETrigConditionType.trigCond_ir:
                    break;
                case ETrigConditionType.trigCond_sensor:
                    break;
                case ETrigConditionType.trigCond_sun:
                    break;
                case ETrigConditionType.trigCond_macro:
                    break;
                case ETrigConditionType.trigCond_satellite:
                    break;
                case ETrigConditionType.trigCond_security:
                    break;
                case ETrigConditionType.trigCond_weather:
                    break;
                case ETrigConditionType.trigCond_storm:
                    break;
                case ETrigConditionType.trigCond_execution:
                    break;
                case ETrigConditionType.trigCond_unspecified:
                    break;
                case ETrigConditionType.trigCond_conditionalLoop:
                    break;
            }

            return cPanel;
        }
    }
}
