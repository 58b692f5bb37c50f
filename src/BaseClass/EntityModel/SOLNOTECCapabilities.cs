/*
 * The capability records of a device. Each record is a struct held in a field, so a caller can
 * take it by ref and write straight into the device that owns it.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public class SOLNOTECCapabilities
    {
        public SOLNOTECSecuritySystemCapability securitySystem;
        public SOLNOTECSecuritySystemAreaContainerCapability securitySystemAreaContainer;
        public SOLNOTECSecuritySystemAreaCapability securitySystemArea;
        public SOLNOTECSecuritySystemZoneCapability securitySystemZone;
    }

    public struct SOLNOTECSecuritySystemCapability
    {
        public bool hasEmulatedIndicatorLights;
        public bool hasCustomArmingMode;
        public bool hasSetCustomArmingMode;
        public bool hasIsPowerFailure;
        public bool hasIsReady;
        public bool hasIsTamperAlarmActive;
        public bool hasIsTelcoFailure;
        public List<string> customArmingOperations;
        public List<SOLNOTECSecuritySystemArmingOperation> supportedArmingOperations;
        /// <summary>
        /// Function keys keyed by the name that onTriggerFunctionButton receives.
        /// </summary>
        public Dictionary<string, SOLNOTECSecuritySystemFunctionButton> emulatedFunctionButtons;
        /// <summary>
        /// Called with the operation and the user code a keypad entered.
        /// </summary>
        public Action<SOLNOTECSecuritySystemArmingOperation, string> onSetArmingMode;
        public Action<string> onTriggerFunctionButton;

        public SOLNOTECSecuritySystemArmingMode armingMode;
        public bool isExitDelayActive;
        public bool isEntryDelayActive;
        public bool isAlarmActive;
        public bool isBurglarAlarmActive;
        public bool isFireAlarmActive;
        public bool isMedicalAlarmActive;
    }

    public struct SOLNOTECSecuritySystemAreaContainerCapability
    {
        public List<SOLNOTECBaseDevice> areas;
        public bool hasSetArmingMode;
        public bool hasSetCustomArmingMode;
    }

    public struct SOLNOTECSecuritySystemAreaCapability
    {
        public List<SOLNOTECBaseDevice> zones;
    }

    public struct SOLNOTECSecuritySystemZoneCapability
    {
        public bool hasBypass;
        public bool hasUnbypass;
        public bool hasIsBypassed;
        public SOLNOTECSecuritySystemZoneType type;
        public bool isFaulted;
        public bool isTampered;
        public bool isMissing;
    }
}
