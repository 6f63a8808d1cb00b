namespace FentetorCore
{
    /// <summary>Per-chest flags kept in the chest's ZDO, so every player sees them.</summary>
    public static class ChestFlags
    {
        /// <summary>Whether Store Nearby must skip <paramref name="chest"/> (its checkbox unticked); false for none or one without a valid view.</summary>
        public static bool StoreBlocked(Container chest)
        {
            return FentetorStorage.Chests.Flag(chest, "fentetor_nostore");
        }
    }
}
