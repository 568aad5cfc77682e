/*
 * Holds one adapter's display name and protocol, plus two growable lists of ports and supported
 * protocols that callers fill after construction by passing object arrays. Ports and
 * SupportedProtocols hand out the lists themselves rather than copies, so changes made through
 * them change the adapter.
 */
using System.Collections;

namespace DorsaNia.mControlEditor
{
    public class Adapter
    {
        string _base;
        string _protocol;
        ArrayList _ports;
        ArrayList _supports;
        
        public Adapter(string adapterName,string aprotocol)
        {
            _base = adapterName;
            _protocol = aprotocol;
            _ports = new ArrayList();
            _supports = new ArrayList();
        }
        /// <summary>
        /// Appends every element of the array in order, keeping duplicates; passing null makes
        /// AddRange throw.
        /// </summary>
        public void AddPort(object[] ports)
        {
            _ports.AddRange(ports);
        }
        public void AddProtocolSupport(object[] protocol)
        {
            _supports.AddRange(protocol);
        }
        public override string ToString()
        {
            return _base;
        }
        public ArrayList Ports
        {
            get{return _ports;}
        }
        public ArrayList SupportedProtocols   
        {
            get{return _supports;}
        }
        public string AdapterProtocol
        {
            get{return _protocol;}
        }
    }
}
