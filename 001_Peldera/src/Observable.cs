/*
 * Fans one call out to many observers. The transparent proxy from GetNotifier turns each call into
 * Invoke, which replays it on every observer added with AddObserver, in the order they were added.
 * An observer that throws is logged to the console, and the rest still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Messaging;
using System.Reflection;

namespace Peldera {
	public class Observable<ObserverType,ObservableType> : RealProxy where ObservableType : MarshalByRefObject {

        List<ObserverType> observers;

		public Observable() : base(typeof(ObservableType)) {
            observers = new List<ObserverType>();
		}

        public void AddObserver(ObserverType observer) {
            observers.Add(observer);
        }

        public void RemoveObserver(ObserverType observer) {
            observers.Remove(observer);
        }

		public ObserverType GetNotifier() {
			return (ObserverType)GetTransparentProxy();
		}

        // https://msdn.microsoft.com/en-us/library/system.runtime.remoting.proxies.realproxy.invoke.aspx

		public override IMessage Invoke(IMessage msg) {
			var methodCall = (IMethodCallMessage)msg;
            var methodInfo = (MethodInfo)methodCall.MethodBase;
			object result = null;
            // Looping over a copy lets observers add or remove others mid-call. If A returns 1 and
            // B throws, result stays 1.
            foreach (var observer in observers.ToArray()) {
                try {
                    result = methodInfo.Invoke(observer, methodCall.InArgs);
                }
                catch (Exception e) {
                    Console.WriteLine("observer exception " + e.ToString());
                }
            }
			return new ReturnMessage(result, null, 0, methodCall.LogicalCallContext, methodCall);
		}

	}

}
