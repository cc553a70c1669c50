/*
 * Adds KTPlay debug-menu entries through FloatingDebug item attributes: show the KTPlay view,
 * request an interstitial notification, and log in as one of two game users.
 */
using UnityEngine;

namespace common{
    class KTPLayTest{
        [FloatingDebug.ItemAttribute("KTPlay", "Show")]
        static void Show () {
            var result = KTPlay.instance.Show ();
            // A false result from Show is reported to the tester as waiting for login.
            if ( !result ) {
                Toast.Show ("Wait login.");   
            }
        }

        [FloatingDebug.ItemAttribute("KTPlay", "Interstitial")]
        static void ShowInterstitialNotification () {
            KTPlay.instance.ShowInterstitialNotification ("test03", delegate ( string id, bool finish ) {
                Toast.Show ("id "+id+", " + finish);
            });
        }

        [FloatingDebug.ItemAttribute("KTPlay", "Login")]
        static void LoginWithGameUser () {
            Toast.Show ("Login with acc01");
            // The user id joins a fixed prefix with the device identifier, so Login and Login2 log
            // in as two different users on the same device.
            KTPlay.instance.LoginWithGameUser ("FloatingDebug-"+SystemInfo.deviceUniqueIdentifier);    
        }

        [FloatingDebug.ItemAttribute("KTPlay", "Login2")]
        static void LoginWithGameUser2 () {
            Toast.Show ("Login with acc02");
            KTPlay.instance.LoginWithGameUser ("FloatingDebug2-"+SystemInfo.deviceUniqueIdentifier);    
        }

    }
}
