/*
 * Loads an assembly from a path inside a new full-trust AppDomain, creates an instance of the
 * named type there and invokes the named public method. Call builds the domain, gets a proxy to a
 * Dll living in it through GetDll, forwards the request, then unloads the domain even if the call
 * throws.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Security;
using System.Security.Policy;
using System.Security.Permissions;

namespace DllLoader
{
    public class Dll : MarshalByRefObject
    {
        private object CallInternal(string dll, string typename, string method, object[] parameters)
        {
            Assembly dllAssembly = Assembly.LoadFile(dll);

            byte[] token = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();

            // The token check runs only when this host assembly is strong-named; an unsigned host
            // accepts any assembly.
            if (token.Length > 0)
            {
                byte[] dllToken = dllAssembly.GetName().GetPublicKeyToken();
                if (!token.SequenceEqual(dllToken))
                    throw new SignatureException(String.Format("digital signature mismatch: {0}", dll));
            }

            object plugin = dllAssembly.CreateInstance(typename);
            Type type = plugin.GetType();
            // Lookup is by name alone, so overloaded methods make GetMethod throw an ambiguity
            // error.
            MethodInfo methodInstance = type.GetMethod(method);
            return methodInstance.Invoke(plugin, parameters);
        }

        public static object Call(string dll, string typename, string method, params object[] parameters)
        {
            PermissionSet permissions = new PermissionSet(PermissionState.Unrestricted);

            AppDomainSetup setup = new AppDomainSetup();
            // Sharing the base directory lets the new domain resolve this assembly when GetDll
            // creates Dll there.
            setup.ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            // The GUID keeps domain names distinct across concurrent calls.
            AppDomain tempDom = AppDomain.CreateDomain(typename + "-" + Guid.NewGuid().ToString(), null, setup, permissions);

            Dll parentAccessor = GetDll(tempDom);

            object res;
            try
            {
                res = Call(parentAccessor, dll, typename, method, parameters);
            }
            finally
            {
                // Unload errors are swallowed so they cannot replace the call's exception or
                // discard its result.
                try
                {
                    AppDomain.Unload(tempDom);
                }
                catch
                {
                }
            }

            return res;
        }



        public static Dll GetDll(AppDomain dom)
        {
            // Returns a proxy, so CallInternal runs inside dom, not the caller's domain.
            return (Dll)dom.CreateInstanceAndUnwrap(
                Assembly.GetExecutingAssembly().FullName,
                typeof(Dll).FullName);
        }

        public static object Call(Dll ld, string dll, string typename, string method, params object[] parameters)
        {
            return ld.CallInternal(dll, typename, method, parameters);
        }
    }
}
