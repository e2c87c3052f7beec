/*
 * Runs a command-line request either as a local file-system action or as a reflected call on an
 * IPC client of S. Commands starting with "fsoperation" are validated and then create a directory
 * or a zero-filled file. Other commands may begin with a timeout in seconds, followed by a
 * dot-separated chain of members. The first member receives the remaining arguments, each later
 * member is looked up on the previous result, and the final value is printed and returned. The
 * client channel is closed in a finally block however the call ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using DordeLix.IPC.Client;
using IxbeRex.IPC.Service.Base;
using IxbeRex.Util;

namespace TalroVio.CLI
{
    public static class CommandLineTool<S> where S : IBaseIPCService
    {
        private const string FILE_SYSTEM_OPERATION_COMMAND = "fsoperation";
        private const string CREATE_DIRECTORY_COMMAND = "create-directory";
        private const string CREATE_FILE_COMMAND = "create-file";
        private const string FILE_SYSTEM_OPERATION_EXCEPTION_MESSAGE = "Invalid number of arguments. It should be of the form 'fsoperation create-directory <path>' or 'fsoperation create-file <path> <sizeBytes>'";

        public static object Execute(string[] args)
        {
            return Execute(args, null);
        }

        public static object Execute(string[] args, string ipcMetadataFilePath)
        {
            if (args.Length == 0)
            {
                throw new ArgumentException("No command provided");
            }

            if (FILE_SYSTEM_OPERATION_COMMAND.Equals(args[0]))
            {
                PerformFileSystemOperations(args);
                return null;
            }

            S client;
            try
            {
                // A first argument that parses as an integer is taken as a timeout in seconds and
                // removed from args. If parsing or that instantiation throws, the catch builds a
                // client with the default timeout and leaves args unchanged, so args[0] is then
                // the operation.
                TimeSpan timeout = TimeSpan.FromSeconds(int.Parse(args[0]));
                client = ipcMetadataFilePath == null ? IPCServiceClientFactory.Instantiate<S>(timeout)
                    : IPCServiceClientFactory.Instantiate<S>(timeout, ipcMetadataFilePath);
                args = new ArraySegment<string>(args, 1, args.Length - 1).ToArray();
            }
            catch
            {
                client = ipcMetadataFilePath == null ? IPCServiceClientFactory.Instantiate<S>()
                    : IPCServiceClientFactory.Instantiate<S>(ipcMetadataFilePath);
            }

            try
            {
                string[] opSeq = args[0].Split(new char[] { '.' });
                // The arguments stay strings; the string array is used as object[] through array
                // covariance. The first member must therefore accept that many string-compatible
                // parameters: for args {"Status","x"}, the call is Status("x").
                object[] methodContainionArgs = new ArraySegment<object>(args, 1, args.Length - 1).ToArray();
                Type callerType = typeof(S);
                object caller = client;

                // For example, "A.B" invokes or reads A on the client with the arguments, then
                // invokes or reads B, with no arguments, on the runtime type of A's result.
                // Properties can only be reached through their get_ accessor names.
                for (int i = 0; i < opSeq.Length; i++)
                {
                    MethodInfo method = GetMethod(callerType, opSeq[i]);
                    if (method != null)
                    {
                        caller = method.Invoke(caller, methodContainionArgs);
                    }
                    else
                    {
                        FieldInfo field = callerType.GetField(opSeq[i]);
                        if (field != null)
                        {
                            caller = field.GetValue(caller);
                        }
                        else
                        {
                            throw new ArgumentException(string.Format("Field or method {0} not found on {1}",
                                opSeq[i], callerType));
                        }
                    }

                    // A null at any step ends the chain: null is returned and nothing is printed,
                    // because there is no type to continue from.
                    if (caller == null)
                    {
                        return null;
                    }

                    callerType = caller.GetType();
                    methodContainionArgs = new object[] { };
                }

                Console.WriteLine(caller);
                return caller;
            }
            finally
            {
                // The proxy is closed with a five-second limit through Functions.RunSafely,
                // whether the call succeeded, threw or returned null early.
                Functions.RunSafely(() => (client as IClientChannel).Close(TimeSpan.FromSeconds(5)));
            }
        }

        /// <summary>
        /// Walks up the inheritance tree until the method is found
        /// </summary>
        /// <param name="type">the type to start the search at</param>
        /// <param name="name">name of the method to search for</param>
        private static MethodInfo GetMethod(Type type, string name)
        {
            // Type.GetMethod on an interface does not search the interfaces it extends, so those
            // are tried in turn and the first match is used. An overloaded name makes GetMethod
            // throw AmbiguousMatchException.
            MethodInfo methodInfo = type.GetMethod(name);
            if (methodInfo == null)
            {
                foreach (Type interfaz in type.GetInterfaces())
                {
                    methodInfo = GetMethod(interfaz, name);
                    if (methodInfo != null)
                    {
                        break;
                    }
                }
            }

            return methodInfo;
        }

        /// <summary>
        /// Operations are of the 'fsoperation action path number-in-bytes'
        /// Valid options for the arguments are:
        /// fsoperation create-directory c:\dest\dir
        /// fsoperation create-file c:\dest\file 1
        /// </summary>
        /// <param name="args">The first arg is the op, the second is the directory/file path,
        /// the third is the number of bytes for a file.</param>
        private static void PerformFileSystemOperations(string[] args)
        {
            PerformFileSystemOperationValidations(args);

            // Validation has already ensured that args[1] and args[2] exist and that op is one of
            // the two commands, so the else branch below means create-file.
            string op = args[1];
            string target = args[2].Trim();

            if (CREATE_DIRECTORY_COMMAND.Equals(op))
            {
                if (Directory.Exists(target))
                {
                    throw new ArgumentException("Directory at path: " + target + " already exists");
                }

                Directory.CreateDirectory(target);
            }
            else
            {
                if (File.Exists(target))
                {
                    throw new ArgumentException("File at path: " + target + " already exists");
                }

                // args[3] was already checked to be positive, so this parse succeeds. The file
                // receives that many zero bytes; for example, 1 gives a one-byte file.
                int sizeMb = int.Parse(args[3]);

                File.WriteAllBytes(target, new byte[sizeMb]);
            }
        }

        private static void PerformFileSystemOperationValidations(string[] args)
        {
            // The counts include the leading "fsoperation": 3 arguments for create-directory and 4
            // for create-file.
            if (args.Length != 3 && args.Length != 4)
            {
                throw new ArgumentException(FILE_SYSTEM_OPERATION_EXCEPTION_MESSAGE);
            }

            string op = args[1];
            if (!CREATE_DIRECTORY_COMMAND.Equals(op) && !CREATE_FILE_COMMAND.Equals(op))
            {
                throw new ArgumentException(FILE_SYSTEM_OPERATION_EXCEPTION_MESSAGE);
            }
            if (CREATE_FILE_COMMAND.Equals(op) && args.Length != 4)
            {
                throw new ArgumentException(FILE_SYSTEM_OPERATION_EXCEPTION_MESSAGE);
            }
            // Any fourth argument must parse as an int greater than zero, so "0" or "abc" is
            // rejected here.
            if (args.Length == 4)
            {
                int sizeMb;
                if (!int.TryParse(args[3], out sizeMb) || sizeMb <= 0)
                {
                    throw new ArgumentException("The 4th argument for create-file should be a number greater than zero");
                }
            }
        }
    }
}
