/*
 * Holds one parsed snapshot of an iCOM device's reported attributes, built by FromAttributes from
 * a raw attribute string. Each field is pulled out by name with IcomControlProtocol.ExtractAttr,
 * and the two voltage texts are also passed through ParseMillivolts into nullable numbers. Empty
 * or whitespace input yields a snapshot marked unavailable, with all other fields left at their
 * defaults.
 */
using System;

namespace VelriNia
{
    // Snapshot of the iCOM device state (terminal voltages, ownership, state).
    public sealed class IcomLiveStatus
    {
        public bool Available;
        public string DevId = "";
        public string Serial = "";
        public string DevType = "";
        public string State = "";
        public string Owner = "";
        public string Kl15Raw = "";
        public string Kl30Raw = "";
        /// <summary>
        /// Set from Kl15Raw by ParseMillivolts, and stays null when no attributes were given.
        /// </summary>
        public double? Kl15Volts;
        public double? Kl30Volts;
        public string RawAttrs = "";
        public string Error = "";

        /// <summary>
        /// A device counts as free only when attributes were present and no Owner value was
        /// reported, so an empty snapshot is never free.
        /// </summary>
        public bool IsFree
        {
            get { return Available && String.IsNullOrWhiteSpace(Owner); }
        }

        /// <summary>
        /// Prefers DevId and falls back to Serial when DevId is blank, so either kind of report
        /// yields one identifier.
        /// </summary>
        public string DeviceId
        {
            get { return !String.IsNullOrWhiteSpace(DevId) ? DevId : (Serial ?? ""); }
        }

        public static IcomLiveStatus FromAttributes(string attrs)
        {
            var s = new IcomLiveStatus();
            // RawAttrs keeps the input even when it is empty and is never null, so callers can
            // display it without a null check.
            s.RawAttrs = attrs ?? "";
            s.Available = !String.IsNullOrWhiteSpace(s.RawAttrs);
            if (!s.Available) return s;
            s.DevId = IcomControlProtocol.ExtractAttr(s.RawAttrs, "DevId");
            s.Serial = IcomControlProtocol.ExtractAttr(s.RawAttrs, "Serial");
            s.DevType = IcomControlProtocol.ExtractAttr(s.RawAttrs, "DevType");
            s.State = IcomControlProtocol.ExtractAttr(s.RawAttrs, "State");
            s.Owner = IcomControlProtocol.ExtractAttr(s.RawAttrs, "Owner");
            s.Kl15Raw = IcomControlProtocol.ExtractAttr(s.RawAttrs, "Kl15Voltage");
            s.Kl30Raw = IcomControlProtocol.ExtractAttr(s.RawAttrs, "Kl30Voltage");
            s.Kl15Volts = IcomControlProtocol.ParseMillivolts(s.Kl15Raw);
            s.Kl30Volts = IcomControlProtocol.ParseMillivolts(s.Kl30Raw);
            return s;
        }
    }
}
