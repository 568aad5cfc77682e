using System;

namespace DorsaNia.mServer.Adapters
{
    /// <summary>
    /// X10 code tables shared by the CM11A, CM17A, PowerLinc and Insteon controllers.
    /// </summary>
    public static class X10Constants
    {
        /// <summary>
        /// Command words of the adapters; the order follows PowerLinc132Controller.fnCommand:
        /// ON is 0, ON..BRIGHT are 0-3 (CM17A), PDIM0 is 9 (X10Module).
        /// </summary>
        public enum X10Functions : short
        {
            ON = 0, OFF, DIM, BRIGHT, STATUSON, STATUSOFF, EXTCODE, PDIM_1, PDIM_2,
            PDIM0, PDIM1, PDIM2, PDIM3, PDIM4, PDIM5, PDIM6, PDIM7,
            PDIM8, PDIM9, PDIM10, PDIM11, PDIM12, PDIM13, PDIM14, PDIM15,
            PDIM0_1, PDIM1_1, PDIM2_1, PDIM3_1, PDIM4_1, PDIM5_1, PDIM6_1, PDIM7_1,
            PDIM8_1, PDIM9_1, PDIM10_1, PDIM11_1, PDIM12_1, PDIM13_1, PDIM14_1, PDIM15_1,
            ALLUNITSOFF, ALLLIGHTSON, EXTENDEDCODE, EXTDATAXFER, ALLLIGHTSOFF, STATUSREQ, UNDEFINED
        }

        /// <summary>
        /// X10 function nibble as sent on the power line.
        /// </summary>
        public enum FnValues : byte
        {
            AllUnitsOff = 0x00, AllLightsOn = 0x01, On = 0x02, Off = 0x03, Dim = 0x04, Bright = 0x05,
            AllLightsOff = 0x06, ExtCode = 0x07, HailRequest = 0x08, HailAck = 0x09, PresetDim1 = 0x0A,
            PresetDim2 = 0x0B, ExtendedDataXfer = 0x0C, StatusOn = 0x0D, StatusOff = 0x0E, StatusRequest = 0x0F
        }

        /// <summary>
        /// PowerLinc 1132 function codes: the function nibble written as a lower case house letter.
        /// </summary>
        public enum E1132FnCodes : byte
        {
            On = (byte)'c', Off = (byte)'k', Dim = (byte)'o', Bright = (byte)'g',
            AllUnitsOff = (byte)'m', AllLightsOn = (byte)'e', StatusOn = (byte)'h', StatusOff = (byte)'b',
            PresetDim1 = (byte)'d', PresetDim2 = (byte)'l'
        }

        /// <summary>
        /// house codes A..P, high nibble
        /// </summary>
        public static readonly byte[] dbHouseCode =
        {
            0x60, 0xE0, 0x20, 0xA0, 0x10, 0x90, 0x50, 0xD0,
            0x70, 0xF0, 0x30, 0xB0, 0x00, 0x80, 0x40, 0xC0
        };

        /// <summary>
        /// unit codes 1..16, low nibble
        /// </summary>
        public static readonly byte[] dbUnitCode =
        {
            0x06, 0x0E, 0x02, 0x0A, 0x01, 0x09, 0x05, 0x0D,
            0x07, 0x0F, 0x03, 0x0B, 0x00, 0x08, 0x04, 0x0C
        };

        /// <summary>
        /// preset dim level (0..15) of a house code nibble, levels run M N O P C D A B E F G H K L I J
        /// </summary>
        public static readonly byte[] dbHouseCode2Level =
        {
            0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15
        };

        /// <summary>
        /// 1-based preset dim level of a 1132 house letter A..P
        /// </summary>
        public static readonly byte[] PDimMap1132 =
        {
            7, 8, 5, 6, 9, 10, 11, 12, 15, 16, 13, 14, 1, 2, 3, 4
        };

        /// <summary>
        /// percent of the 32 preset dim levels
        /// </summary>
        public static readonly byte[] dbPDimPercent = MakePDimPercent();

        /// <summary>
        /// CM11A function byte of each X10Functions value: the function nibble, or for preset dims
        /// the level (as house nibble) with the PresetDim1/2 nibble
        /// </summary>
        public static readonly byte[] fnCommand = MakeFnCommand();

        private static byte[] MakePDimPercent()
        {
            byte[] pct = new byte[32];
            for (int i = 0; i < pct.Length; i++)
                pct[i] = (byte)Math.Round(i * 100.0 / 31);
            return pct;
        }

        private static byte[] MakeFnCommand()
        {
            byte[] fn = new byte[(int)X10Functions.UNDEFINED + 1];
            fn[(int)X10Functions.ON] = (byte)FnValues.On;
            fn[(int)X10Functions.OFF] = (byte)FnValues.Off;
            fn[(int)X10Functions.DIM] = (byte)FnValues.Dim;
            fn[(int)X10Functions.BRIGHT] = (byte)FnValues.Bright;
            fn[(int)X10Functions.STATUSON] = (byte)FnValues.StatusOn;
            fn[(int)X10Functions.STATUSOFF] = (byte)FnValues.StatusOff;
            fn[(int)X10Functions.EXTCODE] = (byte)FnValues.ExtCode;
            fn[(int)X10Functions.PDIM_1] = (byte)FnValues.PresetDim1;
            fn[(int)X10Functions.PDIM_2] = (byte)FnValues.PresetDim2;
            fn[(int)X10Functions.ALLUNITSOFF] = (byte)FnValues.AllUnitsOff;
            fn[(int)X10Functions.ALLLIGHTSON] = (byte)FnValues.AllLightsOn;
            fn[(int)X10Functions.EXTENDEDCODE] = (byte)FnValues.ExtCode;
            fn[(int)X10Functions.EXTDATAXFER] = (byte)FnValues.ExtendedDataXfer;
            fn[(int)X10Functions.ALLLIGHTSOFF] = (byte)FnValues.AllLightsOff;
            fn[(int)X10Functions.STATUSREQ] = (byte)FnValues.StatusRequest;

            for (int level = 0; level < 16; level++)
            {
                // the house nibble whose preset level is 'level'
                byte house = (byte)(Array.IndexOf(dbHouseCode2Level, (byte)level) << 4);
                fn[(int)X10Functions.PDIM0 + level] = (byte)(house | (byte)FnValues.PresetDim1);
                fn[(int)X10Functions.PDIM0_1 + level] = (byte)(house | (byte)FnValues.PresetDim2);
            }
            return fn;
        }
    }

    /// <summary>
    /// one parsed X10 command (see X10Controller.ParseX10Command)
    /// </summary>
    public struct X10CommandStruct
    {
        public byte houseIdx;
        public byte unitIdx;
        public X10Constants.X10Functions function;
        public byte percent;
        public byte extData;
        public byte extCode;
        public byte[] extDataXfer;

        /// <summary>
        /// house letter A..P
        /// </summary>
        public char HC
        {
            get { return (char)('A' + houseIdx); }
        }

        public bool IsExtCode
        {
            get { return function == X10Constants.X10Functions.EXTCODE; }
        }

        public bool IsExtData
        {
            get { return function == X10Constants.X10Functions.EXTDATAXFER; }
        }

        public override string ToString()
        {
            return string.Format("{0}{1} {2} {3}% ext {4}/{5}", HC, unitIdx + 1, function, percent, extData, extCode);
        }
    }
}

namespace DorsaNia.mServer.Adapters
{
    /// <summary>
    /// server debug levels at which the X10 module logs (compared with the server's DebugLevel)
    /// </summary>
    internal enum ESrvDebugLevel
    {
        VERBOSE = 7,
        TRACE = 10
    }
}
