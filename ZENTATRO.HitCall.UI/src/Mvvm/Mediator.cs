using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ZENTATRO.HitCall.Mvvm
{
    /// <summary>
    /// Passes messages between view models: callbacks are registered under a message text and
    /// NotifyColleagues calls each of them, synchronously on the caller's thread. A callback whose
    /// target is a view model holds it weakly, so a view model that is gone or cleaned up stops
    /// receiving; a lambda's closure is held strongly, as nothing else holds it.
    /// </summary>
    public class Mediator
    {
        private readonly Dictionary<string, List<Colleague>> _colleagues = new Dictionary<string, List<Colleague>>();

        /// <summary>
        /// callback takes one parameter of the type the senders pass, or none.
        /// </summary>
        public void Register(string message, Delegate callback)
        {
            lock (_colleagues)
            {
                List<Colleague> list;
                if (!_colleagues.TryGetValue(message, out list))
                {
                    list = new List<Colleague>();
                    _colleagues[message] = list;
                }
                list.Add(new Colleague(callback));
            }
        }

        public void NotifyColleagues<T>(string message, T args)
        {
            List<Colleague> receivers;
            lock (_colleagues)
            {
                List<Colleague> list;
                if (!_colleagues.TryGetValue(message, out list))
                {
                    return;
                }
                list.RemoveAll(x => !x.IsAlive);
                receivers = list.ToList();
            }
            foreach (Colleague colleague in receivers)
            {
                colleague.Invoke(args);
            }
        }

        private class Colleague
        {
            private readonly MethodInfo _method;
            private readonly WeakReference _weakTarget;
            private readonly object _target;

            public Colleague(Delegate callback)
            {
                _method = callback.Method;
                object target = callback.Target;
                if (target != null && !target.GetType().IsDefined(typeof(CompilerGeneratedAttribute), false))
                {
                    _weakTarget = new WeakReference(target);
                }
                else
                {
                    _target = target;
                }
            }

            public bool IsAlive
            {
                get
                {
                    ViewModelBase viewModel = _weakTarget == null ? null : _weakTarget.Target as ViewModelBase;
                    return _weakTarget == null || (_weakTarget.IsAlive && (viewModel == null || viewModel.IsAlive));
                }
            }

            public void Invoke(object args)
            {
                object target = _weakTarget != null ? _weakTarget.Target : _target;
                if (_weakTarget != null && (target == null || !IsAlive))
                {
                    return;
                }
                _method.Invoke(target, _method.GetParameters().Length == 0 ? null : new object[] { args });
            }
        }
    }
}
