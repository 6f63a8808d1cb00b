namespace FentetorStorage
{
    /// <summary>Which chests count: those within Range metres whose ZDO flag BlockFlag is not set.</summary>
    public class ChestRules
    {
        public string BlockFlag { get; set; }
        public float Range { get; set; }
    }
}
