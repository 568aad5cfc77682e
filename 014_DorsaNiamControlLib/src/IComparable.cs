/*
 * Declares the contracts for records loaded from XML: each exposes a typed key and a Construct
 * method, and the combined interfaces add id, name and order.
 */
using System.Xml;

namespace DorsaNia.mControl.Lib
{
	public interface IHasKey<TKey>
	{
		TKey Key { get; }

		void Construct(XmlNode node);
	} // IHasKey<TKey>


	public interface IWithOrder
	{
		int Order { get; }
	} // IWithOrder


	public interface IWithName: IHasKey<string>
	{
		string Name { get; }
	} // IWithName


	public interface IWithId: IHasKey<int>
	{
		int Id { get; }
	} // IWithId


	public interface IBaseRecordNoOrder: IWithId, IWithName
	{
	} // IBaseRecordNoOrder


	public interface IBaseRecord: IBaseRecordNoOrder, IWithOrder
	{
	} // IBaseRecord
} // DorsaNia.mControl.Lib
