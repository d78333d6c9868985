/*
 * Runs an action and logs any exception it throws, instead of rethrowing it, tagged as the class
 * name and the calling member's name.
 */
using System;
using System.Runtime.CompilerServices;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers{
    public static class ActionExceptionHandler{
        public static void HandleException(Action act, string className = "",
            [CallerMemberName] string methodName = ""){
            try{
                act.Invoke();
            }
            catch (Exception e){
                e.Log(className + "::" + methodName);
            }
        }
    }
}
