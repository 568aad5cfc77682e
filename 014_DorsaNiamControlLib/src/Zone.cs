/*
 * Zone record whose id, name and order come entirely from BaseRecord parsing.
 */
namespace DorsaNia.mControl.Lib
{
	public sealed class Zone: BaseRecord
	{
	} // Zone
} // DorsaNia.mControl.Lib
