/*
 * Marks a field or method whose value is added to event data, and names the events it joins and an
 * optional key. Events default to "*", meaning every event. Without fullOverride, the override key
 * is prefixed with the declaring type's name.
 */
using System;

namespace VELTAVIK
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Field)]
    public class VELTAVIKDataAttribute : Attribute
    {
        // Example: __CLASS__.__MEMBER__
        public string[] events;
        public string nameOverride;
        public bool fullOverride;

        public VELTAVIKDataAttribute( string[] defaultEvents, string nameOverride, bool fullOverride )
        {
            events = defaultEvents;
            this.nameOverride = nameOverride;
            this.fullOverride = fullOverride;
        }

        public VELTAVIKDataAttribute( string nameOverride, bool fullOverride = false, string evt = "*" ) : this( new string[1]{ evt }, nameOverride, fullOverride ) {}

        public VELTAVIKDataAttribute() : this( new string[1]{ "*" }, null, false )    {}
    }
}
