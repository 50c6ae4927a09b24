// Stand-in for the transport library (Welletec.Pilot.Transport): an interface proxy whose calls travel
// as bytes through an ICallService, its service-side counterpart that runs such a call on a handler,
// and the exceptions sent back in place of a result. Calls and results are written with the
// BinaryFormatter, so both ends must load the same contract assembly.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Welletec.Pilot.Transport
{
    public interface ICallService
    {
        byte[] Call(byte[] data);
    }

    /// <summary>The connection to the other side failed.</summary>
    [Serializable]
    public class TransportException : Exception
    {
        public TransportException(string message, Exception innerException = null) : base(message, innerException)
        {
        }

        protected TransportException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    public static class StreamExtensions
    {
        public static byte[] ToByteArray(this Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }

    public static class CommandNameParser
    {
        /// <summary>The name a command processor's interface is registered and invoked under.</summary>
        public static string GetCommandName(string typeName, string processorName)
        {
            return string.IsNullOrEmpty(processorName) ? typeName : processorName + "-" + typeName;
        }
    }

    /// <summary>One call of an interface method as it travels: the method and its arguments.</summary>
    [Serializable]
    internal class CallRequest
    {
        public string Method;
        public string[] ParameterTypes;
        public object[] Arguments;

        public static string[] TypesOf(MethodBase method) => method.GetParameters().Select(p => p.ParameterType.FullName).ToArray();
    }

    /// <summary>A value as bytes; null, which the formatter can't write, travels as no bytes.</summary>
    internal static class Bytes
    {
        public static byte[] Write(object value)
        {
            if (value == null)
                return new byte[0];
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }

        public static object Read(byte[] data)
        {
            if (data.Length == 0)
                return null;
            using (var stream = new MemoryStream(data))
                return new BinaryFormatter().Deserialize(stream);
        }
    }

    /// <summary>Makes interface proxies whose calls are sent as bytes through the call service.</summary>
    public class Marshaller
    {
        private readonly ICallService _callService;

        public Marshaller(ICallService callService)
        {
            _callService = callService;
        }

        public T Get<T>() where T : class
        {
            return (T)new CallProxy(typeof(T), _callService).GetTransparentProxy();
        }

        private class CallProxy : RealProxy
        {
            private readonly ICallService _callService;

            public CallProxy(Type type, ICallService callService) : base(type)
            {
                _callService = callService;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                try
                {
                    var request = new CallRequest { Method = call.MethodName, ParameterTypes = CallRequest.TypesOf(call.MethodBase), Arguments = call.Args };
                    var result = Bytes.Read(_callService.Call(Bytes.Write(request)));
                    return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                }
                catch (Exception e)
                {
                    return new ReturnMessage(e, call);
                }
            }
        }
    }

    /// <summary>The service side of Marshaller: runs calls that arrive as bytes on a handler.</summary>
    public class Unmarshaller<T>
    {
        private readonly T _handler;

        public Unmarshaller(T handler)
        {
            _handler = handler;
        }

        /// <summary>Runs the call on the handler and returns its result as bytes; the handler's exceptions are thrown as they are.</summary>
        public byte[] Call(byte[] data)
        {
            var request = (CallRequest)Bytes.Read(data);
            var method = typeof(T).GetMethods().FirstOrDefault(m => m.Name == request.Method && CallRequest.TypesOf(m).SequenceEqual(request.ParameterTypes));
            if (method == null)
                throw new MissingMethodException(typeof(T).Name, request.Method);
            try
            {
                return Bytes.Write(method.Invoke(_handler, request.Arguments));
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>The exception as bytes; one that can't be serialized is sent as an exception with its message.</summary>
        public static byte[] WriteException(Exception exception)
        {
            try
            {
                return Bytes.Write(exception);
            }
            catch (SerializationException)
            {
                return Bytes.Write(new Exception(exception.Message));
            }
        }
    }

    public static class TransportClient
    {
        /// <summary>The exception that the other side sent in place of a result.</summary>
        public static Exception ReadException(byte[] data) => Bytes.Read(data) as Exception ?? new TransportException("Unreadable error from the server");
    }
}
