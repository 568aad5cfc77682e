namespace DorsaNia.mServer.Api {
    using mHome.Api;

    /// <summary>
    /// Describes one module type a driver supports, with its parameters and an XML form.
    /// </summary>
    public interface IKnownModule : IParamsHolder, IToXmlStr {
        #region Module properties

        string BaseName { get; }
        string DriverAssemblyName { get; }
        string ClassTypeName { get; }
        EModuleClass ModuleClass { get; }
        string DisplayName { get; }
        string Description { get; }
        string ProtocolName { get; }
        IProtocol ModuleProtocol { get; }

        string DefaultImage { get; }

        bool IsSwitchModule { get; }
        bool IsDimmable { get; }
        bool SupportsPresetOn { get; }
        bool SupportsRampRate { get; }

        bool SupportsGroupTriggers { get; }
        /// <summary>
        /// Min and max bound the group trigger count when SupportsGroupTriggers is true.
        /// </summary>
        int GroupTriggersMin { get; }
        int GroupTriggersMax { get; }

        /// <summary>
        /// Tells whether this module type is in use.
        /// </summary>
        bool IsUsed { get; }

        // condition params
        bool HasConditionParams { get; }

        // command ui Button Group Name
        string CmdUiBtnGrpName { get; }

        // name of command Fields group
        string FieldsGrpName { get; }

        // name of condition properties group
        string CondPropsGrpName { get; }

        // definition of module capabilities...
        EModuleCaps CapabilitiesFlag { get; }

        #endregion

        // utility method to parse module address into its components
        bool IsValidAddress(string addressParts);

        // utility method to verify module options
        bool AreValidOptions(string options);

        // utility method to obtain address parts
        string[] GetAddressParts(string address);
    }
}
