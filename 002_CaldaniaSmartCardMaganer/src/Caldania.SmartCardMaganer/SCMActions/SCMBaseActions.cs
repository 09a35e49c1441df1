/*
 * Dispatches an action by reflection. The method named by GetMethodName is looked up on the
 * runtime type and invoked with arguments taken from a JSON object by parameter name.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Caldania.SmartCardMaganer.SCMActions
{
    public class SCMBaseActions
    {
        public object Route(SCMActions action, object pars)
        {
            MethodInfo method = this.GetType().GetMethod(GetMethodName(action));
            ParameterInfo[] methodPars = method.GetParameters();
            List<object> values = null;
            if (methodPars != null && methodPars.Any())
            {
                JObject obj = pars as JObject;
                values = new List<object>();
                foreach (ParameterInfo par in methodPars)
                {
                    // Each parameter is looked up by name without regard to case, and the JSON
                    // value is converted to the parameter type. A missing key, or pars not being a
                    // JObject, yields null, which passes through only for reference-type
                    // parameters.
                    var value = Convert.ChangeType(obj?.GetValue(par.Name, StringComparison.InvariantCultureIgnoreCase), par.ParameterType);
                    values.Add(value);
                }
            }

            // A method without parameters gets a null argument array.
            return method.Invoke(this, values?.ToArray());
        }


        protected virtual string GetMethodName(SCMActions action)
        {
            return action.ToString();
        }

    }
}
