using System.Configuration;

namespace ExternalEventsWPF
{
    /// <summary>
    /// The window's user-scoped settings: its position (NaN: none saved), the units, offset and
    /// angle, the direction and the check boxes.
    /// </summary>
    internal sealed class Settings1 : ApplicationSettingsBase
    {
        public static Settings1 Default { get; } = (Settings1)Synchronized(new Settings1());

        [UserScopedSetting, DefaultSettingValue("NaN")]
        public double WindowLeft { get { return (double)this["WindowLeft"]; } set { this["WindowLeft"] = value; } }

        [UserScopedSetting, DefaultSettingValue("NaN")]
        public double WindowTop { get { return (double)this["WindowTop"]; } set { this["WindowTop"] = value; } }

        [UserScopedSetting, DefaultSettingValue("mm")]
        public string Unit { get { return (string)this["Unit"]; } set { this["Unit"] = value; } }

        [UserScopedSetting, DefaultSettingValue("100")]
        public string Offset { get { return (string)this["Offset"]; } set { this["Offset"] = value; } }

        [UserScopedSetting, DefaultSettingValue("45")]
        public string Angle { get { return (string)this["Angle"]; } set { this["Angle"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isLeft { get { return (bool)this["isLeft"]; } set { this["isLeft"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isRight { get { return (bool)this["isRight"]; } set { this["isRight"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool isTop { get { return (bool)this["isTop"]; } set { this["isTop"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isBot { get { return (bool)this["isBot"]; } set { this["isBot"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isMarkCopy { get { return (bool)this["isMarkCopy"]; } set { this["isMarkCopy"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool isClearSel { get { return (bool)this["isClearSel"]; } set { this["isClearSel"] = value; } }
    }
}
