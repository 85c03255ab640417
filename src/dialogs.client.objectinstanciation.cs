/*
 * Asks the server to create an object of a named type and obtains the instance result, following
 * the same confirm-each-step exchange as a method call. Begin opens an ObjetInstanciation dialog.
 * Each reply then moves the step on: the type and argument-type header, the argument values one at
 * a time, and finally the outcome. Refusals and unexpected message types abort the dialog; an
 * exception returned as the outcome also aborts it.
 */
using System;
using System.Collections.Generic;

namespace Quatevia.Network
{
	public class NetworkClientObjectInstanciationDialog : NetworkClientDialog
	{
		public enum NetworkClientObjectInstanciationDialogStep
		{
			Begin,
			WaitTypeValidation,
			WaitParameterValidation,
			WaitInstanciationResult,
			End
		};
		
		private NetworkClientObjectInstanciationDialogStep step;
		private NetworkMessageObjectInstanciation instanciationHeader;
		private List<NetworkMessageValue> constructorParametersValues;
		private int parameterIndex;
		
		/// <summary>
		/// The type name and argument types go together in the header, while the argument values
		/// are kept apart to be sent one by one; a null value array means no arguments.
		/// </summary>
		public NetworkClientObjectInstanciationDialog(NetworkClientDispatcher _dispatcher, int _connexionId, string _typeName, Type[] _argsTypes, object[] _argsValues) : base(_dispatcher, _connexionId)
		{
			constructorParametersValues = new List<NetworkMessageValue>();
			name = Messages.Dispatcher.NetworkClientDialogObjectInstanciationName;
			instanciationHeader = new NetworkMessageObjectInstanciation(_typeName, _argsTypes);

			if (_argsValues != null)
			{
				for(int i = 0; i < _argsValues.Length; i++)
				{
					constructorParametersValues.Add(new NetworkMessageValue(_argsValues[i]));
				}
			}
		}
		
		/// <summary>
		/// Must run before any Receive. It resets the step and sends the opening request with the
		/// instantiation code.
		/// </summary>
		public override void Begin()
		{
			step = NetworkClientObjectInstanciationDialogStep.Begin;
			base.Begin();
			Send(new NetworkMessageDialogBegin(Constants.DialogTypes.ObjetInstanciation));
		}
		
		public override void Receive(NetworkMessage _message)
		{
			base.Receive (_message);
			
			switch(step)
			{
				case NetworkClientObjectInstanciationDialogStep.Begin :
					if (_message is NetworkMessageValue)
					{
						// Acceptance requires a boxed boolean true; any other value is a refusal
						// and aborts the dialog.
						if ((_message as NetworkMessageValue).Value.Equals(true))
						{
							step = NetworkClientObjectInstanciationDialogStep.WaitTypeValidation;
							Send(instanciationHeader);
						}
						else
						{
							Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherDialogRefused, GetType().Name)), true);
						}
					}
					else
					{
						Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherBadMessageType, GetType().Name, typeof(NetworkMessageValue).Name, _message.GetType().Name)), true);
					}
				break;

				case NetworkClientObjectInstanciationDialogStep.WaitTypeValidation :
					if (_message is NetworkMessageValue)
					{
						if ((_message as NetworkMessageValue).Value.Equals(true))
						{
							// As with method calls, the server's answer to the last argument is
							// the instantiation outcome. With zero arguments nothing is sent; with
							// one argument it is sent and the dialog waits for the outcome
							// directly.
							if (constructorParametersValues.Count == 0)
							{
								step = NetworkClientObjectInstanciationDialogStep.WaitInstanciationResult;
							}
							else
							{
								if (constructorParametersValues.Count == 1)
								{
									parameterIndex = 0;
									step = NetworkClientObjectInstanciationDialogStep.WaitInstanciationResult;
									Send(constructorParametersValues[0]);
								}
								else
								{
									parameterIndex = 0;
									step = NetworkClientObjectInstanciationDialogStep.WaitParameterValidation;
									Send(constructorParametersValues[0]);
								}
							}
						}
						else
						{
							// The count reported is the number of argument values held, not the
							// length of the argument-type array.
							Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherBadConstructorHeader, constructorParametersValues.Count, instanciationHeader.TypeName)), true);
						}
					}
					else
					{
						Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherBadMessageType, GetType().Name, typeof(NetworkMessageValue).Name, _message.GetType().Name)), true);
					}
				break;
				
				case NetworkClientObjectInstanciationDialogStep.WaitParameterValidation :
					if (_message is NetworkMessageValue)
					{
						if ((_message as NetworkMessageValue).Value.Equals(true))
						{
							// With two arguments: argument 0 was sent earlier; accepting it raises
							// the index to 1, and since 1 is at least 1 the step becomes
							// WaitInstanciationResult before argument 1 goes out.
							parameterIndex++;
							
							if (parameterIndex >= (constructorParametersValues.Count - 1))
							{
								step = NetworkClientObjectInstanciationDialogStep.WaitInstanciationResult;
							}

							Send(constructorParametersValues[parameterIndex]);
						}
						else
						{
							// The index is the zero-based argument the server refused, since it
							// advances only after acceptance.
							Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherBadConstructorParameter, parameterIndex, instanciationHeader.TypeName)), true);
						}
					}
					else
					{
						Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherBadMessageType, GetType().Name, typeof(NetworkMessageValue).Name, _message.GetType().Name)), true);
					}
				break;

				case NetworkClientObjectInstanciationDialogStep.WaitInstanciationResult :
					if (_message is NetworkMessageValue)
					{
						// An exception object in the value is treated as failure and becomes
						// Result through Abort; any other value, including null, ends the dialog
						// as the result.
						if ((_message as NetworkMessageValue).Value is Exception)
						{
							Abort((_message as NetworkMessageValue).Value as Exception, true);
						}
						else
						{
							End((_message as NetworkMessageValue).Value, true);
						}
					}
					else
					{
						Abort(new DispatcherException(string.Format(Messages.Dispatcher.DispatcherBadMessageType, GetType().Name, typeof(NetworkMessageValue).Name, _message.GetType().Name)), true);
					}
				break;
			}
		}
		
		private NetworkClientObjectInstanciationDialogStep Step { get {return step;} }
	}
}
