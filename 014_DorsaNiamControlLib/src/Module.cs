/*
 * Builds a module description from an XML element. The base, class and use attributes become Id,
 * Class and Loaded. The mparam children become the inherited lookup table. The param entries under
 * object-params fill a separate parameter set.
 */
using System.Collections;
using System.Xml;

namespace DorsaNia.mControl.Lib
{
	public class Module : HashParams
	{
		protected string		_baseName;
		protected string		_class;
		protected bool			_loaded;
		protected HashParams	_camParams;

		//internal
		internal Module(XmlNode node) : base(null)
		{
			_baseName = node.Attributes["base"].Value;
			_class = node.Attributes["class"].Value;
			// The use attribute is compared case-insensitively, so "y" or "Y" marks the module as
			// loaded.
			_loaded = string.Compare("Y", node.Attributes["use"].Value, true) == 0; ;

			Hashtable tempHash = new Hashtable();
			foreach (XmlNode childNode in node.ChildNodes)
			{
				switch(childNode.Name)
				{
					case "mparam":
						// Hashtable.Add throws on a repeated name, so duplicate mparam names abort
						// construction.
						tempHash.Add(childNode.Attributes["name"].Value, childNode.Attributes["value"].Value);
						break;
					case "object-params":
						Hashtable objParamHash = new Hashtable();
						_camParams = new HashParams(objParamHash);
						foreach (XmlNode objParamNode in childNode.ChildNodes)
						{
							if (string.Compare(objParamNode.Name, "param", true)==0)
								objParamHash.Add(objParamNode.Attributes["name"].Value, objParamNode.Attributes["value"].Value);
						}

						break;
				}
			}
			// The base table stays null until every child has been read.
			Parameters = tempHash;
		}
		//public

		public string Id
		{
			get {return _baseName;}
		}

		public string Class
		{
			get {return _class;}
		}

		public bool Loaded
		{
			get {return _loaded;}	
		}

	}
}
