namespace DorsaNia.mServer.Api {
    using System;
    using mHome.Api;

    /// <summary>
    /// One property a condition can test, with the operations and values it allows.
    /// </summary>
    public interface IModuleCondProperty : IWithName, IToXmlStr {
        string AllowedOperations { get; }
        string AllowedPropVals { get; }
        EComponentType PropType { get; }
        /// <summary>
        /// When IsNumeric is true, LowerVal and UpperVal give the range and NumericType the type of
        /// those values.
        /// </summary>
        bool IsNumeric { get; }

        // if not numeric then values will be null
        object LowerVal { get; }
        object UpperVal { get; }

        Type NumericType { get; }

        // if not a property, it will be a "State" that will be read from device
        bool IsChangeProp { get; }
        bool IsStatusProp { get; }
    }
}
