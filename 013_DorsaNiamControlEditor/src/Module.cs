/*
 * Describes one module type: its name, the protocol it uses, flags for dimming, preset-on, ramp
 * rate and group triggers, the bounds of its group trigger range and its class. The constructor
 * fixes every value, and the properties only read them. ModuleDictionary.Filter selects modules by
 * comparing Protocol against a list of protocol strings.
 */
namespace DorsaNia.mControlEditor
{
    public class Module
    {
        string _base;
        string _protocol;
        bool _supportsPresetOn;
        bool _dimmable;
        bool _supportsRampRate;
        bool _supportsGroupTrigger;
        int _groupTrigMax;
        int _groupTrigMin;
        string _moduleClass;

        /// <summary>
        /// The argument order differs from the field order: dimmable comes before the preset-on
        /// flag, and the trigger maximum comes before the minimum, so callers must pass max, then
        /// min.
        /// </summary>
        public Module(string moduleName,string protocol,bool dimmable,bool supPreOn, bool supRamp, bool supGroupTrigger,int trigMax,int trigMin,string moduleClass)
        {
            _base = moduleName;
            _protocol = protocol;
            _dimmable = dimmable;
            _supportsPresetOn = supPreOn;
            _supportsRampRate = supRamp;
            _supportsGroupTrigger = supGroupTrigger;
            _groupTrigMax = trigMax;
            _groupTrigMin = trigMin;
            _moduleClass = moduleClass;
        }
        public override string ToString()
        {
            return _base;
        }
        public string Protocol
        {
            get{return _protocol;}
        }
        public bool Dimmable
        {
            get{return _dimmable;}
        }
        public bool SupportsPresetOn
        {
            get{return _supportsPresetOn;}
        }
        public bool SupportsRampRate
        {
            get{return _supportsRampRate;}
        }
        public bool SupportsGroupTrigger
        {
            get{return _supportsGroupTrigger;}
        }
        public int GroupTriggerMax
        {
            get{return _groupTrigMax;}
        }
        public int GroupTriggerMin
        {
            get{return _groupTrigMin;}
        }
        public string ModuleClass
        {
            get{return _moduleClass;}
        }
    }
}
