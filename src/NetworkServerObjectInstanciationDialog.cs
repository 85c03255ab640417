/*
 * Runs the server side of creating a remote object as a step machine fed one message at a time.
 * Begin makes it wait for a type description, which the dispatcher resolves to a constructor. The
 * dialog then replies true and collects one argument per message until it reaches the declared
 * parameter count. ExecuteConstructor passes the arguments, as an array in declared order, to the
 * dispatcher for this connection and replies with the new object's integer id. The step,
 * description, argument list and index carry over between Receive calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quatevia.Tools;
using System.Reflection;

namespace Quatevia.Network
{
    public class NetworkServerObjectInstanciationDialog 
		: 
		NetworkServerDialog
    {
        public enum NetworkServerObjectInstanciationStep
        {
            Begin,
            WaitObjectType,
            WaitParametersValues,
            WaitEnding
        }

        /// <summary>
        /// Only WaitObjectType and WaitParametersValues are handled in Receive; in Begin or
        /// WaitEnding every message is ignored by the default branch.
        /// </summary>
        NetworkServerObjectInstanciationStep step;

        NetworkMessageObjectInstanciation typeDescription;

        /// <summary>
        /// Holds the raw values, not NetworkMessageValue wrappers as the method-call dialog does,
        /// and becomes an array only at execution.
        /// </summary>
        List<object> constructorArgs;
        /// <summary>
        /// Index of the next expected constructor parameter type, equal to the number of arguments
        /// collected so far.
        /// </summary>
        int argsIndex;

		public NetworkServerObjectInstanciationDialog(NetworkServerDispatcher _dispatcher, int _connexionId):base(_dispatcher, _connexionId)
        {
            constructorArgs = new List<object>();

            name = "Object Instanciation Dialog";
        }

        public override void Begin()
        {
            base.Begin();
            step = NetworkServerObjectInstanciationStep.WaitObjectType;
        }

        #region Event Handling

        public override void Receive(NetworkMessage _message)
        {
            base.Receive(_message);
            switch (step)
            {
                default:
                    break;
                case NetworkServerObjectInstanciationStep.WaitObjectType:
                    if (_message is NetworkMessageObjectInstanciation)
                    {
                        typeDescription = _message as NetworkMessageObjectInstanciation;
                        ConstructorInfo constructorInfo = null;
                        try
                        {
                            // Resolution uses only the type description; the connection id is
                            // first used when the object is instantiated.
                            constructorInfo = ServerDispatcher.FindConstructor(typeDescription);
                        }
                        catch (DispatcherException _exception)
                        {
                            // Aborted once: a second abort notice would end the client's next
                            // dialog.
                            Abort(_exception, true);
                            return;
                        }

                        if (constructorInfo == null)
                        {
                            Abort(new DispatcherException(
                                string.Format("No constructor found with {0} parameters for type {1}",
                                typeDescription.ConstructorParametersTypes.ParametersCount,
                                typeDescription.TypeName)), 
                                true);
                        }
                        else
                        {
                            // With no parameters, the acknowledgement and then the new object's id
                            // are sent back to back, with no further message from the client.
                            if (typeDescription.ConstructorParametersTypes.ParametersCount == 0)
                            {
                                step = NetworkServerObjectInstanciationStep.WaitEnding;
                                Send(new NetworkMessageValue(true));
                                ExecuteConstructor();
                            }
                            else
                            {
                                step = NetworkServerObjectInstanciationStep.WaitParametersValues;
                                argsIndex = 0;
                                Send(new NetworkMessageValue(true));
                            }
                        }
                    }
                    else
                    {
                        Abort(new DispatcherException(
                            string.Format("{0} : Unexpected message (Expecting {1} and has received {2})",
                                GetType().Name,
                                typeof(NetworkMessageValue).Name,
                                _message.GetType().Name)),
                                true);
                    }
                    break;
                case NetworkServerObjectInstanciationStep.WaitParametersValues:
                    if (_message is NetworkMessageValue)
                    {
                        object parameterValue = (_message as NetworkMessageValue).Value;

                        // The value must be null or one the declared parameter type can hold; a
                        // value of another type aborts the dialog.
                        if (parameterValue == null || typeDescription.ConstructorParametersTypes.ParameterType(argsIndex).IsAssignableFrom(
                            parameterValue.GetType()))
                        {
                            constructorArgs.Add(parameterValue);
                            argsIndex++;

                            // Example with one constructor parameter: the type description is
                            // acknowledged, the value is stored and argsIndex becomes 1, and since
                            // 1 >= 1 the constructor runs and the object id is sent instead of an
                            // acknowledgement.
                            if (argsIndex >= typeDescription.ConstructorParametersTypes.ParametersCount)
                            {
                                ExecuteConstructor();
                            }
                            else
                            {
                                Send(new NetworkMessageValue(true));
                            }
                        }
                        else
                        {
                            Abort(new DispatcherException(
                                string.Format(Messages.Dispatcher.DispatcherBadConstructorParameter,
                                argsIndex,
                                typeDescription.TypeName)),
                                true);
                        }
                    }
                    else
                    {
                        Abort(new DispatcherException(
                            string.Format(
                            "{0} : Unexpected message (Expecting {1} and has received {2})",
                                GetType().Name,
                                typeof(NetworkMessageValue).Name,
                                _message.GetType().Name)),
                                true);
                    }
                    break;
            }
        }

        #endregion
    
        void ExecuteConstructor()
        {
            try
            {
                // The dispatcher returns an integer id for the created object, and that id, not
                // the object, is what the client receives.
                int instanciatedObjectId = ServerDispatcher.InstanciateObject(
                    ConnectionId,
                    typeDescription,
                    constructorArgs.ToArray()
                );

                // Sent before the step changes to WaitEnding, the opposite order to ExecuteMethod;
                // either way, later messages are ignored.
                Send(new NetworkMessageValue(instanciatedObjectId));
                step = NetworkServerObjectInstanciationStep.WaitEnding;
            }
            catch (Exception _exception)
            {
                // Any exception during instantiation or sending ends the dialog through Abort.
                Abort(_exception, true);
            }
        }
    }
}
