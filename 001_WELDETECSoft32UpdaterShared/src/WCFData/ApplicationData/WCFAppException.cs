/*
 * Captures an exception as plain strings for a WCF data contract: its runtime type name, its
 * message, call-stack text from Utils.ExceptionToString, and the assemblies loaded in the current
 * AppDomain. FromExceptionObject builds the snapshot from a live exception. The properties are
 * plain settable wrappers so the serializer can fill them on the receiving side. Nothing here
 * holds the exception object itself, so only the text crosses the wire.
 */
namespace WELDETEC.Soft32Updater.Shared.WCFData.ApplicationData
{
    using System;
    using System.Text;
    using System.Runtime.Serialization;
    using System.Reflection;
    using Util;

    /// <summary>
    /// nameof ties the contract and member names to the C# names, so renaming the class or a
    /// property changes the serialized names.
    /// </summary>
    [DataContract(Name = nameof(WCFAppException))]
    public class WCFAppException
    {
        private string _exceptionType;
        private string _message;
        private string _callStack;
        private string _loadedAssemblies;

        [DataMember(Name = nameof(ExceptionType))]
        public string ExceptionType
        {
            get
            {
                return _exceptionType;
            }
            set
            {
                _exceptionType = value;
            }
        }

        [DataMember(Name = nameof(Message))]
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
            }
        }

        [DataMember(Name = nameof(CallStack))]
        public string CallStack
        {
            get
            {
                return _callStack;
            }
            set
            {
                _callStack = value;
            }
        }

        [DataMember(Name = nameof(LoadedAssemblies))]
        public string LoadedAssemblies
        {
            get
            {
                return _loadedAssemblies;
            }
            set
            {
                _loadedAssemblies = value;
            }
        }

        public static WCFAppException FromExceptionObject(Exception ex)
        {
            if (ex == null)
            {
                throw new ArgumentNullException(n.bm(-1505841439));
            }
            WCFAppException result = new WCFAppException();
            // Type.ToString() gives the namespace-qualified type name.
            result.ExceptionType = ex.GetType().ToString();
            result.Message = ex.Message;
            result.CallStack = Utils.ExceptionToString(ex);
            // If the assembly listing fails, the snapshot is still returned, with the error text
            // after an n.bm prefix in place of the list.
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                StringBuilder builder = new StringBuilder(1000);
                foreach (Assembly assembly in assemblies)
                {
                    // One line is written per assembly, using the text Assembly.ToString() gives,
                    // its display name.
                    builder.AppendLine(assembly.ToString());
                }
                result.LoadedAssemblies = builder.ToString();
            }
            catch (Exception listingError)
            {
                result.LoadedAssemblies = n.bm(-1505841418) + listingError.ToString();
            }
            return result;
        }
    }
}
