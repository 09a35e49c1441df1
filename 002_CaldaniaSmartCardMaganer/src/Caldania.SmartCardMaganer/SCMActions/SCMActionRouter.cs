/*
 * Maps an action to a handler class chosen by its enum name prefix, and hooks the browser-call
 * event so every call is dispatched through that handler's Route.
 */
using System;

namespace Caldania.SmartCardMaganer.SCMActions
{
    public class SCMActionRouter
    {
        public static SCMBaseActions CreateActionRouter(SCMActions action)
        {
            // The test runs on the enum name: names starting with "Sign" and "Auth" get their own
            // classes, and every other name falls through to SCMCommonActions.
            if (action.ToString().StartsWith("Sign")) return new SCMSignActions();
            else if (action.ToString().StartsWith("Auth")) return new SCMAuthActions();
            return new SCMCommonActions();
        }

        public static void Init(SCMManager scmManager)
        {
            scmManager.BrowserCall += (s, e) =>
            {
                SCMBaseActions actionImplementation = SCMActionRouter.CreateActionRouter(e.Action);
                // A new handler instance is created for each call, and the result is written back
                // onto the event arguments instead of being returned.
                e.OutputParams = actionImplementation.Route(e.Action, e.Params);
            };
        }
    }
}
