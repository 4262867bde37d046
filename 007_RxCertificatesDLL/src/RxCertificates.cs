/*
 * Reads licensing permits through one shared SecurityLibrary instance created in the static
 * constructor. IsFeatureNameValid checks the fixed feature name, and the GetCertificateString
 * overloads fetch a named certificate value as a string. Any null or empty result falls back to
 * the caller's default.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Management;
using System.Windows;
using System.Security;
using System.Security.Permissions;
using System.Timers;
using SecurityLibraryCLR;

namespace RxCertificatesDLL
{
    public class RxCertificates
    {
        //-------------------------------------------------------------------
        //
        // static fields
        //
        //-------------------------------------------------------------------        
        static SecurityLibrary              _HomePermits;
        static private string               _CertificateGUID = "";

        #region Private Properties
        static string CertificateGUID
        {
            get
            {
                return _CertificateGUID;
            }
        }

        /// <summary>
        /// The feature name that IsFeatureNameValid hands to InitProduct.
        /// </summary>
        static string _FeatureName = "Basic Burn";

        #endregion

        #region c-tors
        //-------------------------------------------------------------------
        //
        // static c-tors
        //
        //-------------------------------------------------------------------
        static RxCertificates()
        {
            // The static constructor runs before any static member is first used, so every method
            // below sees this instance already set.
            _HomePermits = new SecurityLibrary();
        }
        #endregion

        #region DLL permits verification
        //---------------------------------------------------------
        // 
        // IsFeatureNameValid 
        // 
        //---------------------------------------------------------
        public static bool IsFeatureNameValid()
        {
            // Returns the library's verdict unchanged for the fixed feature name, product tag and
            // flags.
            return _HomePermits.InitProduct(_FeatureName, "MUI", false, false, true);
        }
        #endregion

        #region RxCertificates Certificate Values

        //---------------------------------------------------------
        //
        // GetCertificateString 
        //
        //---------------------------------------------------------
        public static string GetCertificateString(string certificateValue, string defaultValue)
        {
            // Seeding the ref argument with the default means the default still stands if the
            // library leaves it untouched.
            string answer = defaultValue;
            _HomePermits.GetCertValueString(certificateValue, ref answer, defaultValue);
            // A null or empty lookup is replaced by the default, so an empty string comes back
            // only when defaultValue is itself null or empty.
            if (string.IsNullOrEmpty(answer))
            {
                answer = defaultValue;
            }

            return answer;
        }
        //---------------------------------------------------------
        //
        // GetCertificateString 
        //
        //---------------------------------------------------------
        public static string GetCertificateString(string certGUID, string certificateValue, string defaultValue)
        {
            string answer = defaultValue;

            // certGUID only decides whether the lookup happens and is not passed on. With any
            // non-empty GUID this matches the two-argument overload, and with a null or empty GUID
            // it returns defaultValue.
            if (!string.IsNullOrEmpty(certGUID))
            {
                _HomePermits.GetCertValueString(certificateValue, ref answer, defaultValue);
            }

            if (string.IsNullOrEmpty(answer))
            {
                answer = defaultValue;
            }

            return answer;
        }
        #endregion
    }
}
