using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace NationalInstruments.Skyline.ServerConfiguratorCmd.Utility
{
    /// <summary>
    /// Exception with an exit code.
    /// </summary>
    [Serializable]
    public class ConsoleException : Exception
    {
        /// <summary>
        /// Exit code of console program.
        /// </summary>
        public int ExitCode { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleException" /> class with an exit code.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="exitCode">The exit code of the program.</param>
        public ConsoleException(string message, int exitCode)
            : base(message)
        {
            // The exit code reaches the process through Main's ConsoleException handler.
            this.ExitCode = exitCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleException" /> class with an exit code.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="inner">The inner exception.</param>
        /// <param name="exitCode">The exit code of the program.</param>
        public ConsoleException(string message, Exception inner, int exitCode)
            : base(message, inner)
        {
            this.ExitCode = exitCode;
        }

        /// <summary>Initializes a new instance of the <see cref="ConsoleException" /> class.</summary>
        public ConsoleException()
        {
            // Constructors without an explicit code use 1, the same generic failure code Main
            // uses.
            this.ExitCode = 1;
        }

        /// <summary>Initializes a new instance of the <see cref="ConsoleException" /> class with a specified error message.</summary>
        /// <param name="message">The message that describes the error.</param>
        public ConsoleException(string message)
            : base(message)
        {
            this.ExitCode = 1;
        }

        /// <summary>Initializes a new instance of the <see cref="ConsoleException" /> class with a specified error message and a reference to the inner exception that is the cause of this exception.</summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference (<see langword="Nothing" /> in Visual Basic) if no inner exception is specified.</param>
        public ConsoleException(string message, Exception inner)
            : base(message, inner)
        {
            this.ExitCode = 1;
        }

        /// <summary>Initializes a new instance of the <see cref="ConsoleException" /> class with serialized data.</summary>
        /// <param name="info">The object that holds the serialized object data.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        /// <exception cref="ArgumentNullException">The <paramref name="info" /> parameter is null.</exception>
        /// <exception cref="SerializationException">The class name is null or <see cref="P:System.Exception.HResult" /> is zero (0).</exception>
        protected ConsoleException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Deserialization reads back the exit code under the same "ExitCode" key that
            // GetObjectData writes. If the key is missing, GetValue throws a
            // SerializationException.
            this.ExitCode = (int)info.GetValue("ExitCode", typeof(int));
        }

        /// <summary>Sets the <see cref="T:System.Runtime.Serialization.SerializationInfo" /> with information about the exception.</summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo" /> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext" /> that contains contextual information about the source or destination.</param>
        /// <exception cref="T:System.ArgumentNullException">The <paramref name="info" /> parameter is a null reference (<see langword="Nothing" /> in Visual Basic).</exception>
        /// <PermissionSet>
        /// 	<IPermission class="System.Security.Permissions.FileIOPermission, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Read="*AllFiles*" PathDiscovery="*AllFiles*" />
        /// 	<IPermission class="System.Security.Permissions.SecurityPermission, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Flags="SerializationFormatter" />
        /// 	<IPermission class="System.Diagnostics.EventLogPermission, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Unrestricted="true" />
        /// 	<IPermission class="System.Diagnostics.PerformanceCounterPermission, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Unrestricted="true" />
        /// </PermissionSet>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base data is written first so the message, inner exception and HResult
            // round-trip. ExitCode is then added alongside them.
            base.GetObjectData(info, context);
            info.AddValue("ExitCode", this.ExitCode, typeof(int));
        }
    }
}
