/*
 * Evaluates an external event by running its XML data through an XSL stylesheet, whose text is the
 * Code of the command whose id the condition holds. The command must exist and have the same
 * condition type. The data is first read once as XML to reject malformed input. Then the
 * stylesheet is compiled, the data is transformed, and the trimmed output is parsed as a boolean
 * status. Errors are logged rather than thrown.
 */
using System;
using System.Text;
using DorsaNia.mHome.Api;
using DorsaNia.mServer.Api;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;

namespace DorsaNia.mServer.Lib.Conditions
{
	class ExternalEventCondition : ExternalBasedCondition
	{
		public override ETrigConditionType ConditionType
		{
			get { return ETrigConditionType.EXTERNAL; }
		}
		
		/// <summary>
		/// Nothing is checked at load time; the condition text is parsed as a command id on every
		/// Evaluate and on every read of Name.
		/// </summary>
		protected override void Parse()
		{
		}
		
		public override void Evaluate(AbstractDevice devrec, Object objData)
		{
			try
			{
				int trigID = int.Parse(Condition);
				ICommand trigger = mServerManager._getCommandItem(trigID);
				if (trigger == null || trigger.ConditionType != this.ConditionType)
				{
					mServerManager.LogErr("Undefined external trigger or not of the same condition type.");
					UpdateStatus(false);
					return;
				}

				// Both readers of the event data use these settings: DTDs are processed, and with
				// no XmlResolver, external references are not fetched.
				XmlReaderSettings dataSettings = new XmlReaderSettings();
				dataSettings.DtdProcessing = DtdProcessing.Parse;
				dataSettings.XmlResolver = null;

				try
				{
					using (System.IO.MemoryStream xmlstream = new System.IO.MemoryStream(ASCIIEncoding.ASCII.GetBytes((string)objData)))
					{
						// This read only checks that the data is well-formed XML. The navigator is
						// not used further, and a parse error leads to a false status in the
						// catch.
						XPathDocument xdoc = new XPathDocument(XmlReader.Create(xmlstream, dataSettings));
						XPathNavigator xnav = xdoc.CreateNavigator();
						//whatever is present for navigator of the XML data gets validated!
					}
				}
				catch
				{
					mServerManager.LogErr("Invalid XML data:" + Environment.NewLine + objData.ToString());
					UpdateStatus(false);
					return;
				}

				// The stylesheet text is encoded as ASCII bytes and compiled again on every
				// evaluation.
				using (System.IO.MemoryStream stream = new System.IO.MemoryStream(ASCIIEncoding.ASCII.GetBytes(trigger.Code)))
				{
					System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(stream);
					reader.XmlResolver = null;
					if (!reader.Read())
						throw new ArgumentException("Invalid XSL text:" + Environment.NewLine + trigger.Code);
					System.Xml.Xsl.XslCompiledTransform xsl = new System.Xml.Xsl.XslCompiledTransform();
					xsl.Load(reader);

					using (StringWriter writer = new StringWriter())
					{
						using (XmlReader dataReader = XmlReader.Create(new StringReader((string)objData), dataSettings))
							xsl.Transform(dataReader, null, writer);
						writer.Close();
						string trigStatus = writer.ToString().Trim();
						if (mServerManager._debugLevel >= 5)
							mServerManager.Log(string.Format("XML/XSL transform result of condition [{0}] is [{1}]", this.Name, trigStatus), ELogMsgType.INFO);
						// The transform must output only "true" or "false" (any case, after
						// trimming). Any other output makes bool.Parse throw, and the outer catch
						// logs it.
						UpdateStatus(bool.Parse(trigStatus));
					}
				}

				
			}
			catch (Exception x)
			{
				mServerManager.LogEx("Error performing the XML/XSL transform on condition " + this.Name, x);
			}

			UpdateStatus(false);
		}

		public override string Name
		{
			get
			{
				// A condition text that is not a number makes this getter throw.
				int trigID = int.Parse(Condition);
				ICommand trigger = mServerManager._getCommandItem(trigID);
				if (trigger == null || trigger.ConditionType != this.ConditionType)
				{
					return string.Format("External, id={0}", this.ID);
				}
				else
				{
					return string.Format("External, name={0}", trigger.Name);
				}
			}
		}
	}
}
