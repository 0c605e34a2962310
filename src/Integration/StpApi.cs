/*
 * Finds the StopThePed assembly, either among the assemblies already loaded or by loading it from
 * Plugins/LSPDFR under the current directory, and reaches its Functions, Events and
 * STPVehicleStatus types only through reflection. Each public Try wrapper passes a fixed method
 * name to a private helper. The helper checks that the entity still exists, resolves a static
 * method by exact parameter types through FindFunction, invokes it and converts the result. On
 * failure it logs and returns false instead of throwing. Subscribe and SubscribeAny attach
 * handlers to static events and hand back an StpEventBinding that detaches them. Nothing is
 * cached, so every call looks up the assembly and types again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using pdComp.Data.Models;
using Rage;

namespace pdComp.Integration
{
    /// <summary>Reflection probe for StopThePed.API when the LSPDFR plugin is loaded.</summary>
    internal static class StpApi
    {
        /// <summary>
        /// Compared case-insensitively with each loaded assembly's simple name in GetAssembly.
        /// </summary>
        private const string AssemblySimpleName = "StopThePed";
        private const string FunctionsTypeName = "StopThePed.API.Functions";
        private const string EventsTypeName = "StopThePed.API.Events";
        private const string VehicleStatusTypeName = "StopThePed.API.STPVehicleStatus";

        /// <summary>
        /// May load the assembly from disk as a side effect, and requires both the Functions and
        /// Events types to resolve.
        /// </summary>
        public static bool IsAvailable()
        {
            Assembly asm = GetAssembly(loadFromDisk: true);
            return asm?.GetType(FunctionsTypeName, false) != null && asm.GetType(EventsTypeName, false) != null;
        }

        /// <summary>
        /// True when StopThePed.dll is registered in LSPDFR or already present on disk.
        /// </summary>
        public static bool IsInstalledOrLoaded()
        {
            // Passes loadFromDisk false, so this check never loads anything. A true result can
            // come from the file's existence alone, so it does not prove the API types resolve.
            return GetAssembly(loadFromDisk: false) != null || File.Exists(InstalledPath);
        }

        /// <summary>
        /// These names are passed to a case-sensitive GetMethod lookup, so each must match the
        /// Functions member exactly.
        /// </summary>
        public static bool TryGetVehicleRegistrationStatus(Vehicle vehicle, out DocumentStatus status)
            => TryGetVehicleStatus("getVehicleRegistrationStatus", vehicle, out status);

        public static bool TryGetVehicleInsuranceStatus(Vehicle vehicle, out DocumentStatus status)
            => TryGetVehicleStatus("getVehicleInsuranceStatus", vehicle, out status);

        public static bool TrySetVehicleRegistrationStatus(Vehicle vehicle, DocumentStatus status)
            => TrySetVehicleStatus("setVehicleRegistrationStatus", vehicle, status);

        public static bool TrySetVehicleInsuranceStatus(Vehicle vehicle, DocumentStatus status)
            => TrySetVehicleStatus("setVehicleInsuranceStatus", vehicle, status);

        public static bool TryIsPedAlcoholOverLimit(Ped ped, out bool result)
            => TryInvokePedBool("isPedAlcoholOverLimit", ped, out result);

        public static bool TryIsPedUnderDrugsInfluence(Ped ped, out bool result)
            => TryInvokePedBool("isPedUnderDrugsInfluence", ped, out result);

        /// <summary>
        /// The Type argument is the exact parameter type used for the lookup, so a method declared
        /// with a broader parameter type would not match.
        /// </summary>
        public static bool TryInjectVehicleSearchItems(Vehicle vehicle)
            => TryInvokeEntityVoid("injectVehicleSearchItems", vehicle, typeof(Vehicle));

        public static bool TryInjectPedSearchItems(Ped ped)
            => TryInvokeEntityVoid("injectPedSearchItems", ped, typeof(Ped));

        public static StpEventBinding Subscribe(string eventName, object target, string methodName)
        {
            // The handler must be an instance method on target whose signature binds directly to
            // the event's delegate type. Otherwise the result is null.
            try
            {
                Type eventsType = GetAssembly(loadFromDisk: true)?.GetType(EventsTypeName, false);
                EventInfo evt = eventsType?.GetEvent(eventName, BindingFlags.Static | BindingFlags.Public);
                if (evt == null) return null;

                // A null target leaves method null and returns null. An overloaded methodName
                // makes GetMethod throw, and that is logged below.
                MethodInfo method = target?.GetType().GetMethod(methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null) return null;

                // With throwOnBindFailure false, a signature mismatch yields null instead of an
                // exception.
                Delegate handler = Delegate.CreateDelegate(evt.EventHandlerType, target, method, throwOnBindFailure: false);
                if (handler == null) return null;

                // The event is static, so the target object passed here is null.
                evt.AddEventHandler(null, handler);
                return new StpEventBinding(evt, handler);
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[pdComp] STP event subscription failed for {eventName}: {ex.Message}");
                return null;
            }
        }

        /// <summary>Subscribe with matching parameter count; handler receives (string eventName, object[] args).</summary>
        public static StpEventBinding SubscribeAny(string eventName, object target, string methodName)
        {
            // Works for any delegate shape by compiling a lambda that boxes every event argument
            // into an object array. For example, an event with (Ped p, Vehicle v) becomes (p, v)
            // => target.M(eventName, new object[] { p, v }).
            try
            {
                Type eventsType = GetAssembly(loadFromDisk: true)?.GetType(EventsTypeName, false);
                EventInfo evt = eventsType?.GetEvent(eventName, BindingFlags.Static | BindingFlags.Public);
                if (evt == null) return null;

                // If Invoke is not found, the parameter list is empty. Lambda creation then fails
                // for any delegate that takes arguments, and the catch below logs it.
                MethodInfo invoke = evt.EventHandlerType?.GetMethod("Invoke");
                ParameterInfo[] ps = invoke?.GetParameters() ?? Array.Empty<ParameterInfo>();
                // Unnamed parameters get positional names such as arg0 and arg1.
                ParameterExpression[] pars = ps.Select((p, i) => Expression.Parameter(p.ParameterType, p.Name ?? $"arg{i}")).ToArray();

                MethodInfo handlerMethod = target?.GetType().GetMethod(methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (handlerMethod == null) return null;

                NewArrayExpression argsExpr = Expression.NewArrayInit(
                    typeof(object),
                    pars.Select(a => Expression.Convert(a, typeof(object))));

                // The handler must accept (string, object[]). Any other shape makes
                // Expression.Call throw, and this is logged below.
                MethodCallExpression call = Expression.Call(
                    Expression.Constant(target),
                    handlerMethod,
                    Expression.Constant(eventName),
                    argsExpr);

                // The delegate's return type must match the handler's return type, or Lambda
                // throws.
                LambdaExpression lambda = Expression.Lambda(evt.EventHandlerType, call, pars);
                Delegate handler = lambda.Compile();
                evt.AddEventHandler(null, handler);
                return new StpEventBinding(evt, handler);
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[pdComp] STP diagnostic subscription failed for {eventName}: {ex.Message}");
                return null;
            }
        }

        /// <summary>Public event names on StopThePed.API.Events (for diagnostics / subscription mapping).</summary>
        public static List<string> GetPublicEventNames()
        {
            // A missing type and a reflection failure both produce an empty list, so callers
            // cannot tell them apart.
            try
            {
                Type eventsType = GetAssembly(loadFromDisk: true)?.GetType(EventsTypeName, false);
                if (eventsType == null) return new List<string>();
                return eventsType
                    .GetEvents(BindingFlags.Static | BindingFlags.Public)
                    .Select(e => e.Name)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>Human-readable dump of Events/Functions members for support diagnostics.</summary>
        public static List<string> DescribePublicApi()
        {
            // An exception partway through keeps the lines already added and appends the failure
            // message.
            var lines = new List<string>();
            try
            {
                Assembly asm = GetAssembly(loadFromDisk: true);
                if (asm == null)
                {
                    lines.Add("StopThePed assembly not found.");
                    return lines;
                }

                lines.Add($"Assembly={asm.FullName}");
                // Always reports the expected install path, even when the assembly was found
                // already loaded from somewhere else.
                lines.Add($"Path={InstalledPath}");

                Type eventsType = asm.GetType(EventsTypeName, false);
                foreach (EventInfo evt in (eventsType?.GetEvents(BindingFlags.Static | BindingFlags.Public) ?? Enumerable.Empty<EventInfo>())
                         .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
                {
                    MethodInfo m = evt.EventHandlerType?.GetMethod("Invoke");
                    lines.Add($"Event {evt.Name}({ParameterList(m)})");
                }

                Type funcType = asm.GetType(FunctionsTypeName, false);
                // IsSpecialName drops property accessors and the event add/remove methods.
                foreach (MethodInfo m in (funcType?.GetMethods(BindingFlags.Static | BindingFlags.Public) ?? Enumerable.Empty<MethodInfo>())
                         .Where(m => !m.IsSpecialName)
                         .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase))
                {
                    lines.Add($"Function {m.ReturnType.Name} {m.Name}({ParameterList(m)})");
                }
            }
            catch (Exception ex)
            {
                lines.Add($"API description failed: {ex.Message}");
            }

            return lines;
        }

        /// <summary>Boolean ped function looked up by name.</summary>
        public static bool TryGetPedBoolean(string methodName, Ped ped, out bool result)
            => TryInvokePedBool(methodName, ped, out result);

        private static bool TryGetVehicleStatus(string methodName, Vehicle vehicle, out DocumentStatus status)
        {
            // Valid is also what every failure path leaves behind, so callers must check the
            // return value before using status.
            status = DocumentStatus.Valid;
            try
            {
                // Exists rejects entities that have since been removed from the game.
                if (vehicle == null || !vehicle.Exists()) return false;
                MethodInfo method = FindFunction(methodName, typeof(Vehicle));
                if (method == null) return false;

                object raw = method.Invoke(null, new object[] { vehicle });
                status = MapVehicleStatus(raw);
                return true;
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[pdComp] STP {methodName} failed: {ex.Message}");
                return false;
            }
        }

        private static bool TrySetVehicleStatus(string methodName, Vehicle vehicle, DocumentStatus status)
        {
            try
            {
                if (vehicle == null || !vehicle.Exists()) return false;
                Type statusType = VehicleStatusType();
                // Looks only for the overload taking (Vehicle, STPVehicleStatus).
                MethodInfo method = FindFunction(methodName, typeof(Vehicle), statusType);
                if (method == null || statusType == null) return false;

                // Converts by member name. For example, Suspended maps to "None" and is parsed
                // into STP's None member.
                object stpValue = Enum.Parse(statusType, ToStpVehicleStatusName(status));
                method.Invoke(null, new object[] { vehicle, stpValue });
                return true;
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[pdComp] STP {methodName} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// result stays false unless the call returns a boxed bool. A null or non-bool return
        /// counts as failure.
        /// </summary>
        private static bool TryInvokePedBool(string methodName, Ped ped, out bool result)
        {
            result = false;
            try
            {
                if (ped == null || !ped.Exists()) return false;
                MethodInfo method = FindFunction(methodName, typeof(Ped));
                if (method == null) return false;

                if (method.Invoke(null, new object[] { ped }) is not bool v) return false;
                result = v;
                return true;
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[pdComp] STP {methodName} failed: {ex.Message}");
                return false;
            }
        }

        private static bool TryInvokeEntityVoid(string methodName, Entity entity, Type parameterType)
        {
            try
            {
                if (entity == null || !entity.Exists()) return false;
                MethodInfo method = FindFunction(methodName, parameterType);
                if (method == null) return false;
                method.Invoke(null, new object[] { entity });
                return true;
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[pdComp] STP {methodName} failed: {ex.Message}");
                return false;
            }
        }

        private static MethodInfo FindFunction(string name, params Type[] parameterTypes)
        {
            // Returns null when the assembly or type is missing, or when no public static overload
            // has exactly these parameter types.
            Type funcType = GetAssembly(loadFromDisk: true)?.GetType(FunctionsTypeName, false);
            return funcType?.GetMethod(name, BindingFlags.Static | BindingFlags.Public, null, parameterTypes, null);
        }

        private static string ParameterList(MethodBase method)
        {
            // Produces text such as "Ped ped, Vehicle vehicle". A null method, such as a delegate
            // with no Invoke, yields an empty string.
            if (method == null) return string.Empty;
            return string.Join(", ", method.GetParameters().Select(p => $"{p.ParameterType.Name} {p.Name}"));
        }

        private static Type VehicleStatusType()
            => GetAssembly(loadFromDisk: true)?.GetType(VehicleStatusTypeName, false);

        private static DocumentStatus MapVehicleStatus(object raw)
        {
            // A null value becomes an empty string, and anything other than Expired or None,
            // compared case-insensitively, reads back as Valid.
            string name = raw?.ToString() ?? string.Empty;
            if (name.Equals("Expired", StringComparison.OrdinalIgnoreCase)) return DocumentStatus.Expired;
            if (name.Equals("None", StringComparison.OrdinalIgnoreCase)) return DocumentStatus.None;
            return DocumentStatus.Valid;
        }

        /// <summary>
        /// Suspended and Revoked collapse to None, and any other value becomes Valid. Setting
        /// Suspended and then reading it back therefore returns None.
        /// </summary>
        private static string ToStpVehicleStatusName(DocumentStatus status) => status switch
        {
            DocumentStatus.Expired => "Expired",
            DocumentStatus.None or DocumentStatus.Suspended or DocumentStatus.Revoked => "None",
            _ => "Valid"
        };

        private static Assembly GetAssembly(bool loadFromDisk)
        {
            // An assembly that is already loaded is preferred. Loading from disk happens only when
            // none is found and loadFromDisk is true.
            Assembly candidate = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, AssemblySimpleName, StringComparison.OrdinalIgnoreCase));
            if (candidate != null || !loadFromDisk) return candidate;

            try
            {
                if (!File.Exists(InstalledPath)) return null;
                // LoadFrom brings the assembly into the current domain, so later calls find it in
                // the first lookup.
                return Assembly.LoadFrom(InstalledPath);
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[pdComp] STP probe failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Resolved against the process's current directory each time it is read, so it depends on
        /// that directory staying the game root.
        /// </summary>
        private static string InstalledPath =>
            Path.Combine(Directory.GetCurrentDirectory(), "Plugins", "LSPDFR", "StopThePed.dll");
    }

    /// <summary>
    /// Holds an event and its delegate so the subscription can be undone later.
    /// </summary>
    internal sealed class StpEventBinding : IDisposable
    {
        private EventInfo _event;
        private Delegate _handler;

        public StpEventBinding(EventInfo evt, Delegate handler)
        {
            _event = evt;
            _handler = handler;
        }

        public void Dispose()
        {
            try
            {
                // The event is static, hence the null target. Removal errors are swallowed, and
                // after the fields are cleared below, a second Dispose does nothing.
                _event?.RemoveEventHandler(null, _handler);
            }
            catch
            {
            }

            _event = null;
            _handler = null;
        }
    }
}
