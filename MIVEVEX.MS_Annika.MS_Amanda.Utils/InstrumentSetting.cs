namespace MIVEVEX.MS_Annika.MS_Amanda.Utils
{
    /// <summary>
    /// Fragment ion series expected from the instrument, and whether fragments may lose water or
    /// ammonia. The default is b and y ions without losses (HCD/CID).
    /// </summary>
    public class InstrumentSetting
    {
        public bool UseAIons { get; set; }
        public bool UseBIons { get; set; } = true;
        public bool UseCIons { get; set; }
        public bool UseXIons { get; set; }
        public bool UseYIons { get; set; } = true;
        /// <summary>z ions, y - NH3.</summary>
        public bool UseZIons { get; set; }
        /// <summary>z+1 (z-dot) ions, y - NH3 + H.</summary>
        public bool UseZPlusOneIons { get; set; }
        public bool UseWaterLosses { get; set; }
        public bool UseAmmoniaLosses { get; set; }

        public InstrumentSetting Clone()
        {
            return (InstrumentSetting)MemberwiseClone();
        }
    }
}
