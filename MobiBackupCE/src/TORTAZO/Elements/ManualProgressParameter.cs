#region Using Directives


using MobiBackupCE.Engine.Core;

#endregion Using Directives

namespace TORTAZO.Elements
{
    public class ManualProgressParameter
    {
        /// <summary>
        /// includes manual progress bar menu and panel
        /// </summary>
        private bool _PanelVisibility;

        /// <summary>
        /// Set text.
        /// </summary>
        private bool _MenuVisibility;

        // Because of retrofit of TORTAZOCore.CreateArchive(bool,string)
        private string _SectionText = string.Empty;

        private int _Icon;

        public ManualProgressParameter(bool panel, bool mainmnu)
        {
            _PanelVisibility = panel;
            _MenuVisibility = mainmnu;
        }

        /// <param name="panel"></param>
        /// <param name="mainmnu"></param>
        /// <param name="sectiontext">Special text like "Create Archive" or "Check Archive" etc.</param>
        public ManualProgressParameter(bool panel, bool mainmnu, string sectiontext, int IconId)
        {
            _PanelVisibility = panel;
            _MenuVisibility = mainmnu;
            _SectionText = sectiontext;
            _Icon = IconId;
        }

        public bool PanelVisibility
        {
            get { return _PanelVisibility; }
            set { _PanelVisibility = value; }
        }

        public bool MenuVisibility
        {
            get { return _MenuVisibility; }
            set { _MenuVisibility = value; }
        }

        public string SectionText
        {
            get { return _SectionText; }
            set { _SectionText = value; }
        }

        public int Icon
        {
            get { return _Icon; }
            set { _Icon = value; }
        }
    }
}
