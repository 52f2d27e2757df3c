using MobiBackupCE;
using MobiBackupCE.Common;
using MobiBackupCE.Engine.Core;

using MobiBackupCE.Engine.Events;

using TORTAZO.Elements;

using MobiBackupCE.Engine;

namespace MobiBackupCE.Engine.Sections
{
    public class FileSystemPIMSection : FileSystemSection
    {
        public FileSystemPIMSection(string sectionName, GlobalFormWrapper globalForms)
            : base(sectionName, globalForms)
        {
            base.InternalId = 2;
        }
    }
}
