// Stand-in for the WPF localization extension library: only the members this project calls. Written from its callers.
namespace WPFLocalizeExtension.Engine
{
    using System;

    public class MissingKeyEventArgs : EventArgs
    {
        public MissingKeyEventArgs(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
    }
}
