using System;
using System.Xml.Serialization;
using DorsaNia.mHome.Api;

namespace DorsaNia.mHome.Api
{
#region Enumerations
        /// <summary>
        /// Macro execution state.
        /// </summary>
        public enum EMacroState
        {
            NOTREADY = 0x00, READY = 0x01, RUNNING = 0x02, PAUSED = 0x03, STOPPED = 0x04
        };

        public enum EMacroPriority
        {
            LOW = 0x00, NORMAL = 0x01, HIGH = 0x02
		};

        public enum EMacroOperation
        {
            RUN = 0x00, PAUSE = 0x01, STOP = 0x02, RESTART = 0x03,
        };

        /// <summary>
        /// Type of macro action - these values should not change as this version is embedded in macros.
        /// </summary>
        public enum EMacroActionType  
        {
            /// <summary>
            /// MACRO uses 0xFE, apart from the sequential values 1 to 5.
            /// </summary>
            DELAY  = 0x01, DEVICE = 0x02, IR = 0x03, EMAIL  = 0x04, RUNAPP = 0x05, MACRO  = 0xFE, Wakeup = 0xFF
        };

        /// <summary>
        /// Type of command record: trigger or action.
        /// </summary>
        public enum ECmdRecType
        {
            /// <summary>
            /// Char values match the ofType parameter of AddCommand and UpdateCommand.
            /// </summary>
            Action = 'A', Trigger = 'T'
        };
#endregion

}//namespace
