/*
 * Attaches one LastChanceErrorHandler to every channel dispatcher of a WCF service host.
 * LastChanceErrorHandlerBehavior is the configuration extension element that creates the service
 * behavior, so the handler can be switched on from the service configuration. WCF then calls
 * ApplyDispatchBehavior while it opens the host.
 */
using System.Collections.ObjectModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace AutoShopWebService
{
	/// <summary>
	/// behavior is to be associated with the service
	/// </summary>
	public class LastChanceErrorServiceBehavior : IServiceBehavior
	{
		/// <summary>
		/// Validate and AddBindingParameters have nothing to check or add, so they are empty.
		/// </summary>
		public void Validate(ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase)
		{
		}

		public void AddBindingParameters(ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
		{
		}

		public void ApplyDispatchBehavior(ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase)
		{
			// A single handler instance is shared by all dispatchers of the host.
			LastChanceErrorHandler errorHandler = new LastChanceErrorHandler();

			foreach(ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
			{
				channelDispatcher.ErrorHandlers.Add(errorHandler);
			}
		}
	}

	/// <summary>
	/// behavior is to be applied to the service config (not to the individual service)
	/// </summary>
	public class LastChanceErrorHandlerBehavior : BehaviorExtensionElement
	{
		protected override object CreateBehavior()
		{
			return new LastChanceErrorServiceBehavior();
		}

		/// <summary>
		/// BehaviorType must name the type that CreateBehavior returns.
		/// </summary>
		public override System.Type BehaviorType
		{
			get { return typeof(LastChanceErrorServiceBehavior); }
		}
	}
}
