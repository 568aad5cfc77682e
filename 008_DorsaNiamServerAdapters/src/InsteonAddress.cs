using System;

namespace DorsaNia.mServer.Adapters
{
    /// <summary>
    /// INSTEON device ID: three bytes, written "HH.MM.LL" in hex (the device address, as the
    /// INSTEON address field takes it), IdH first, as the bytes go on the wire.
    /// </summary>
    internal class InsteonAddress
    {
        private byte _idH;
        private byte _idM;
        private byte _idL;

        /// <summary>
        /// Parses "HH.MM.LL", for example "1A.2B.3C". Anything but three hex bytes throws a
        /// FormatException.
        /// </summary>
        public InsteonAddress(string address)
        {
            string[] parts = address.Trim().Split('.');
            if (parts.Length != 3)
            {
                throw new FormatException(string.Format("Invalid INSTEON address [{0}].", address));
            }
            _idH = Convert.ToByte(parts[0], 16);
            _idM = Convert.ToByte(parts[1], 16);
            _idL = Convert.ToByte(parts[2], 16);
        }

        public InsteonAddress(byte idH, byte idM, byte idL)
        {
            _idH = idH;
            _idM = idM;
            _idL = idL;
        }

        public byte IdH
        {
            get { return _idH; }
        }

        public byte IdM
        {
            get { return _idM; }
        }

        public byte IdL
        {
            get { return _idL; }
        }

        /// <summary>
        /// The address as devices store it, upper-case hex: "1A.2B.3C".
        /// </summary>
        public string Address
        {
            get { return string.Format("{0:X2}.{1:X2}.{2:X2}", _idH, _idM, _idL); }
        }

        public override bool Equals(object obj)
        {
            InsteonAddress other = obj as InsteonAddress;
            return other != null && other._idH == _idH && other._idM == _idM && other._idL == _idL;
        }

        public override int GetHashCode()
        {
            return (_idH << 16) | (_idM << 8) | _idL;
        }
    }
}
