/*
 * Loads a user account from child elements of an XML node; unlike the record classes it has no
 * base record and reads no attributes. Name, image and access level can be changed after loading.
 */
using System;
using System.Xml;

namespace DorsaNia.mControl.Lib
{
	public sealed class UserAccount: IWithName
	{
		private string _uid;
		private string _uname;
		private string _image;
		private mHome.Api.EUserAccessLevel _accessLevel;

		public void Construct(XmlNode node)
		{
		foreach (XmlNode kid in node.ChildNodes)
			switch(kid.Name)
			{
			case "user-id":
				this._uid = kid.InnerText;
				break;
			case "user-name":
				this._uname = kid.InnerText;
				break;
			case "user-image":
				this._image = kid.InnerText;
				break;
			case "access-level":
				this._accessLevel = (mHome.Api.EUserAccessLevel)Enum.Parse(typeof(mHome.Api.EUserAccessLevel), kid.InnerText, true);
				break;
			} // switch on node type
		} // Construct


		public string UserId
		{
		get { return this._uid; }
		}
		public string Name
		{
		get { return this._uname; }
		set { this._uname = value; }
		}
		public string Image
		{
		get { return this._image; }
		set { this._image = value; }
		}
		public mHome.Api.EUserAccessLevel AccessLevel
		{
		get { return this._accessLevel; }
		set { this._accessLevel = value; }
		}

		/// <summary>
		/// The key is the user name, not the user id, so renaming through Name makes Key differ
		/// from the key a sorted list already stored this account under.
		/// </summary>
		string IHasKey<string>.Key { get { return this.Name; } }
	} // UserAccount
} // DorsaNia.mControl.Lib
