using System;
using Microsoft.MediaCenter.UI;

namespace mControl
{
    /// <summary>Setup Class for the Sprinkler Power Unit</summary>
    public class SprinklerSetup : ModelItem
    {
        /// <summary>
        /// The enum's order gives the index into programValues, so MANUAL is 0 and PROGRAM_1 to
        /// PROGRAM_4 are 1 to 4.
        /// </summary>
        enum PROGRAMS { MANUAL, PROGRAM_1, PROGRAM_2, PROGRAM_3, PROGRAM_4 }
        public string[] programValues = new string[5];

        private string progStatus = "0000";
        private string valveStatus = "00000000";

        /// <summary>Constructor</summary>
        public SprinklerSetup()
        {}

        /// <param name="status"></param>
        public void initialize(string status)
        {
            string[] s_item;

            // A longer status must have at least eight '|' fields, or indexing throws; a shorter
            // one keeps the previous values.
            if (status.Length > 3)
            {
                s_item = status.Split('|');
                progStatus = s_item[1];
                valveStatus = s_item[2];

                programValues[0] = s_item[3];
                programValues[1] = s_item[4];
                programValues[2] = s_item[5];
                programValues[3] = s_item[6];
                programValues[4] = s_item[7];
                
            }    
        }

        /// <param name="progArray"></param>
        private ArrayListDataSet convertToALDS(string[] progArray)
        {
            ArrayListDataSet aldsArray = new ArrayListDataSet();
            foreach (string str in progArray)
            {
                aldsArray.Add(str.ToString());
            }
            return aldsArray;
        }

        /// <param name="charArray"></param>
        private ArrayListDataSet convertToALDS(char[] charArray)
        {
            ArrayListDataSet aldsArray = new ArrayListDataSet();
            foreach (char cValue in charArray)
            {
                aldsArray.Add(cValue.ToString());
            }
            return aldsArray;
        }

        /// <summary>Returns the current state of each valve</summary>
        /// <returns>ArrayListDataSet</returns>
        public ArrayListDataSet getValves()
        {
            ArrayListDataSet valves = convertToALDS(this.valveStatus.ToCharArray());
            return valves;
        }

        /// <summary>Gets the programs</summary>
        public ArrayListDataSet getPrograms()
        {
            ArrayListDataSet cProgram = convertToALDS(progStatus.ToCharArray());
            return cProgram;
        }


        /// <summary>
        /// A program name like "Program 1" becomes PROGRAM_1 for the enum lookup. "MAIN", an
        /// unknown name, an unset program or a bad index all give "0".
        /// </summary>
        public EditableText getCurrentProgram(string program, int index)
        {
            EditableText retVal = new EditableText();

            try
            {
                if (program.ToUpper() != "MAIN")
                {
                    program = program.Replace(' ', '_');
                    // The stored value holds comma-separated valve settings, and index picks one
                    // of them.
                    string[] tmpArray = programValues[(int)Enum.Parse(typeof(PROGRAMS), program, true)].Split(',');
                    retVal.Value = tmpArray[index];
                    return retVal;
                }
                retVal.Value = "0";
                return retVal;
            }
            catch (Exception e)
            {
                retVal.Value = "0";
                return retVal;
            }
        }

        /// <summary>Save the valve settings of a program</summary>
        /// <param name="program">Name of the program</param>
        /// <param name="v1">Setting of valve 1</param>
        /// <param name="v2">Setting of valve 2</param>
        /// <param name="v3">Setting of valve 3</param>
        /// <param name="v4">Setting of valve 4</param>
        /// <param name="v5">Setting of valve 5</param>
        /// <param name="v6">Setting of valve 6</param>
        /// <param name="v7">Setting of valve 7</param>
        /// <param name="v8">Setting of valve 8</param>
        public void saveCurrentProgram(string program, EditableText v1, EditableText v2, EditableText v3, EditableText v4, EditableText v5, EditableText v6, EditableText v7, EditableText v8)
        {
            string valveStat = "{0},{1},{2},{3},{4},{5},{6},{7}";
            string finalStat;
            finalStat = String.Format(valveStat, v1.Value, v2.Value, v3.Value, v4.Value, v5.Value, v6.Value, v7.Value, v8.Value);
            program = program.Replace(' ', '_');
            // An unknown program name throws here, unlike getCurrentProgram, and the change is
            // only kept in memory.
            programValues[(int)Enum.Parse(typeof(PROGRAMS), program, true)] = finalStat;
        }

        public void startProgram (string program) {
             String strRetVal;

            strRetVal = program + " START";
        }

        public void stopSprinkler() {
            
        }

        /// <summary>Apply changes to a device</summary>
        /// <param name="deviceId">Key field to locate appropriate device</param>
        /// <param name="program">Name of the program</param>
        /// <param name="v1">Setting of valve 1</param>
        /// <param name="v2">Setting of valve 2</param>
        /// <param name="v3">Setting of valve 3</param>
        /// <param name="v4">Setting of valve 4</param>
        /// <param name="v5">Setting of valve 5</param>
        /// <param name="v6">Setting of valve 6</param>
        /// <param name="v7">Setting of valve 7</param>
        /// <param name="v8">Setting of valve 8</param>
        public void applyChange(int deviceId, string program, EditableText v1, EditableText v2, EditableText v3, EditableText v4, EditableText v5, EditableText v6, EditableText v7, EditableText v8)
        {
        }

        public void openValve()
        {
            
        }


    }
}
