/*
 * Builds the Windows taskbar jump list for the main window. It has one category of normal servers
 * and one of modpack servers, and each entry is a shell link that starts a server by its
 * directory. Category titles are localized once in the static constructor. The number of links is
 * fitted to the slot count the system reports, and the list is committed at the end.
 * CreateSeparatorLink makes a link marked as a jump-list separator.
 */
using System;
using System.IO;
using LorriVo.Common.Windows.Structures;
using LorriVo.Windows.GUI.Forms;
using LorriVo.Windows.Native;
using LorriVo.Windows.Native.ObjectModels;
using static LorriVo.Windows.GUI.Controls.ServerList;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Common.Helpers;

namespace LorriVo.Windows.NativeHelpers
{
    internal static partial class ShellHelper
    {
        private static readonly PropertyKey PKEY_TITLE = new PropertyKey() { fmtid = new Guid(0xf29f85e0, 0x4ff9, 0x1068, 0xab, 0x91, 0x08, 0x00, 0x2b, 0x27, 0xb3, 0xd9), pid = 2 };
        private static readonly PropertyKey PKEY_AppUserModel_IsDestListSeparator = new PropertyKey() { fmtid = new Guid(0x9f4c2855, 0x9f79, 0x4B39, 0xa8, 0xd0, 0xe1, 0xd4, 0x2d, 0xe1, 0xd5, 0xf3), pid = 6 };
        /// <summary>
        /// Index 0 holds the server category title and index 1 the modpack category title.
        /// </summary>
        private static readonly string[] Categories;

        static ShellHelper()
        {
            ILocalizationProvider localizationProvider = LocalizationProviders.GetCurrentProvider();
            string[] categories = new string[] { "server", "modpack_server" };
            for (int i = 0, length = categories.Length; i < length; i++)
            {
                categories[i] = localizationProvider["jump_list.category." + categories[i]];
            }
            Categories = categories;
        }

        public static unsafe ShellLink CreateSeparatorLink()
        {
            ShellLink link = ComObject.CoCreateInstance<ShellLink>(in ShellLink.CLSID_ShellLink, in ShellLink.IID_IShellLink, true);
            // Returns null if the link or its property store cannot be created, releasing the link
            // in the second case.
            if (link is null)
            {
                return null;
            }
            PropertyStore propertyStore = link.QueryInterface<PropertyStore>(in PropertyStore.IID_IPropertyStore, false);
            if (propertyStore is null)
            {
                link.Dispose();
                return null;
            }
            // The buffer is zeroed and larger than the value it holds, so all unused fields read
            // as zero.
            byte* value = stackalloc byte[128];
            new Span<byte>(value, 128).Clear();
            // PROPVARIANT with vt = VT_BOOL (11) and boolVal = VARIANT_TRUE (-1).
            *(ushort*)value = 11;
            *(short*)(value + 8) = -1;
            propertyStore.SetValue(in PKEY_AppUserModel_IsDestListSeparator, value);
            // Commit stores the flag on the link before the store is released; the link itself
            // goes to the caller.
            propertyStore.Commit();
            propertyStore.Dispose();
            return link;
        }

        public static unsafe void GenerateJumpList(MainWindow window)
        {
            CustomDestinationList destinationList = ComObject.CoCreateInstance<CustomDestinationList>(
                in CustomDestinationList.CLSID_DestinationList,
                in CustomDestinationList.IID_ICustomDestinationList,
                false);
            if (destinationList is null || destinationList.IsEmpty)
            {
                return;
            }
            // BeginList returns the most items the list may show.
            uint maxSlot = destinationList.BeginList();
            ServerCollection? swapzeroServerCollection = window.GetNormalServers();
            ServerCollection? modpackServerCollection = window.GetModpackServers();
            // A missing collection counts as zero, and x & ~(x >> 31) turns a negative count into
            // zero.
            uint swapzeroServerCount = (uint)((swapzeroServerCollection?.Count ?? 0) & ~(swapzeroServerCollection?.Count ?? 0) >> 31);
            uint modpackServerCount = (uint)((modpackServerCollection?.Count ?? 0) & ~(modpackServerCollection?.Count ?? 0) >> 31);
            if (swapzeroServerCount + modpackServerCount > maxSlot)
            {
                // When the two kinds do not both fit, each gets at most half the slots, rounded
                // up, and the smaller side's unused share goes to the other. Example with 9 slots,
                // 20 normal and 2 modpack servers: half is 5, the counts cap to 5 and 2, normal
                // grows to 8, and since 10 exceeds 9, normal drops to 7.
                uint average = MathHelper.CeilDiv(maxSlot, 2u);
                // Branch-free min(count, average): the mask is all ones only when count - average
                // is negative as a signed number.
                uint tempSwapzeroCount = average + ((swapzeroServerCount - average) & (uint)((int)(swapzeroServerCount - average) >> 31));
                uint tempModpackCount = average + ((modpackServerCount - average) & (uint)((int)(modpackServerCount - average) >> 31));
                uint* pBiggerOne;
                if (tempSwapzeroCount > tempModpackCount)
                {
                    tempSwapzeroCount += average - tempModpackCount;
                    pBiggerOne = &tempSwapzeroCount;
                }
                else if (tempSwapzeroCount < tempModpackCount)
                {
                    tempModpackCount += average - tempSwapzeroCount;
                    pBiggerOne = &tempModpackCount;
                }
                else
                {
                    pBiggerOne = &tempModpackCount;
                }
                // Two rounded-up halves can exceed an odd slot count by one. The larger side gives
                // up a slot, or the modpack side on a tie.
                if (tempSwapzeroCount + tempModpackCount > maxSlot)
                {
                    --*pBiggerOne;
                }
                swapzeroServerCount = tempSwapzeroCount;
                modpackServerCount = tempModpackCount;
            }
            ObjectCollection objColl = ComObject.CoCreateInstance<ObjectCollection>(
                in ObjectCollection.CLSID_EnumerableObjectCollection,
                in ObjectCollection.IID_IObjectCollection,
                false);
            if (objColl is null || objColl.IsEmpty)
            {
                destinationList.Dispose();
                return;
            }
            // Null servers are skipped, so a category can hold fewer links than its share.
            for (int i = 0; i < swapzeroServerCount; i++)
            {
                LorriVo.Core.Server server = swapzeroServerCollection[i];
                if (server is null)
                {
                    continue;
                }
                // Trailing backslashes are trimmed so they do not escape the closing quote when
                // the command line is parsed.
                ShellLink? link = CreateShellLink($"--start-server \"{Path.GetFullPath(server.ServerDirectory).TrimEnd('\\')}\"", server.ServerName);
                if (link != null)
                {
                    objColl.AddObject(link);
                }
            }
            // A category is appended only when it has links, and a refused append is ignored so
            // the rest of the list is still built. A fresh collection is then made for the next
            // category.
            if (objColl.Count > 0)
            {
                try
                {
                    destinationList.AppendCategory(Categories[0], objColl);
                }
                catch (UnauthorizedAccessException) { }
                objColl.Dispose();
                objColl = ComObject.CoCreateInstance<ObjectCollection>(
                    in ObjectCollection.CLSID_EnumerableObjectCollection,
                    in ObjectCollection.IID_IObjectCollection,
                    false);
            }
            // If the fresh collection cannot be created, the modpack category is left out but the
            // list is still committed.
            if (objColl != null && !objColl.IsEmpty)
            {
                for (int i = 0; i < modpackServerCount; i++)
                {
                    LorriVo.Core.Server server = modpackServerCollection[i];
                    if (server is null)
                    {
                        continue;
                    }
                    ShellLink? link = CreateShellLink($"--start-server \"{Path.GetFullPath(server.ServerDirectory).TrimEnd('\\')}\"", server.ServerName);
                    if (link != null)
                    {
                        objColl.AddObject(link);
                    }
                }              
                if (objColl.Count > 0)
                {
                    try
                    {
                        destinationList.AppendCategory(Categories[1], objColl);
                    }
                    catch (UnauthorizedAccessException) { }
                }
                objColl.Dispose();
            }
            // Publishes the list started by BeginList, then releases it.
            destinationList.CommitList();
            destinationList.Dispose();
        }
    }
}
