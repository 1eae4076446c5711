/*
 * Declares limit enums for recorder settings; each member shown here has the value zero.
 */
namespace CameraLibrary
{
    namespace MdvrSettingsClasses
    {
        public enum ChannelLimits { 
            MaxChannel = 0
        };

        public enum TimeOfDayLimits { 
            MaxSecondsOfDay = 0
        };

        public enum StartLimits { 
            Zero = 0
        };
    }
}
