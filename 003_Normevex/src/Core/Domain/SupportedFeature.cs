/*
 * Holds a feature name with two separate flags, supported and activated; the name starts empty and
 * both flags start false until set.
 */
namespace Normevex.Core.Domain
{
    public class SupportedFeature
    {
        private string featureName = string.Empty;

        public string FeatureName
        {
            get { return featureName; }
            set { featureName = value; }
        }
        private bool isSupported=false;

        public bool IsSupported
        {
            get { return isSupported; }
            set { isSupported = value; }
        }
        private bool isActivated=false;

        public bool IsActivated
        {
            get { return isActivated; }
            set { isActivated = value; }
        }
    }
}
