// Stand-in for the Local Craft From Storage Prime mod: one storage operation at a time works on the
// chests it holds. Start holds them (this peer owns their ZDOs, and marks them in use so no one
// opens them meanwhile); on the next frame the operation runs, unless it has become invalid, and
// Finish lets the chests go.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LocalCraftFromStoragePrime
{
    public enum StorageOperationKind
    {
        Deposit,
    }

    /// <summary>A chest an operation holds.</summary>
    public class ContainerHold
    {
        public readonly Container Chest;

        // Marked in use by the hold, not by a player who has it open.
        internal readonly bool Marked;

        internal ContainerHold(Container chest, bool marked)
        {
            Chest = chest;
            Marked = marked;
        }
    }

    public abstract class StorageOperation
    {
        /// <summary>The chests held, nearest first.</summary>
        public readonly List<ContainerHold> Holds = new List<ContainerHold>();

        protected StorageOperation(StorageOperationKind kind)
        {
            Kind = kind;
        }

        public StorageOperationKind Kind { get; }

        /// <summary>Why the operation can no longer run (null: it can).</summary>
        public abstract string InvalidReason();

        // Finds and holds the chests to work on.
        internal abstract void Begin();

        internal abstract void Run();

        protected void Hold(Container chest)
        {
            ZNetView nview = chest.GetComponent<ZNetView>();
            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }
            bool mark = !chest.IsInUse();
            if (mark)
            {
                chest.SetInUse(true);
            }
            Holds.Add(new ContainerHold(chest, mark));
        }

        internal void Release()
        {
            foreach (ContainerHold hold in Holds)
            {
                if (hold.Marked && hold.Chest != null)
                {
                    hold.Chest.SetInUse(false);
                }
            }
        }
    }

    public static class ContainerAccessService
    {
        /// <summary>The operation under way; null while none is.</summary>
        public static StorageOperation Current { get; private set; }

        public static bool Busy => Current != null;

        /// <summary>Starts the operation unless another is under way.</summary>
        public static bool Start(StorageOperation operation)
        {
            if (Busy || operation == null)
            {
                return false;
            }
            Current = operation;
            operation.Begin();
            return true;
        }

        /// <summary>Ends the operation under way: its chests are let go.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Finish()
        {
            if (Current == null)
            {
                return;
            }
            Current.Release();
            Current = null;
        }

        internal static void Tick()
        {
            if (Current == null)
            {
                return;
            }
            try
            {
                if (Current.InvalidReason() == null)
                {
                    Current.Run();
                }
            }
            finally
            {
                Finish();
            }
        }
    }
}
