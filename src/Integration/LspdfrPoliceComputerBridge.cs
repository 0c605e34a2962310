/*
 * Reaches into LSPDFR's internal police computer by reflection to find a Persona by name and to
 * raise the event LSPDFR fires when a ped is looked up. Types are first fetched by fixed names,
 * then found by scanning the LSPDFR assembly for members with the expected signatures. Resolved
 * methods and fields are cached in static fields, while a failed resolution is not cached and is
 * retried on the next call. Public paths catch exceptions and return null or false, and each
 * failure kind is logged at most once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LSPD_First_Response.Engine.Scripting.Entities;
using LSPD_First_Response.Mod.API;
using Rage;

namespace pdComp.Integration
{
    internal static class LspdfrPoliceComputerBridge
    {
        // LSPDFR's PoliceComputer uses randomized names, but these were the stable
        // runtime shapes exposed by the version installed in this project.
        private const string EventHubTypeName = "cVicvfSoGdhLharJVoFKFLYDmynNb";
        private const string ComputerTypeName = "BnXmgtLGbecHOEREkCBlRtzYzlplA";
        private const string ComputerInstanceFieldName = "TNbEOiYDFglheRKseiRWSWoYcQLi";
        /// <summary>
        /// Each stays null until a resolver succeeds. The two warning flags each gate one log line,
        /// shared by the resolver and the public method for the same feature.
        /// </summary>
        private static MethodInfo _invokePedLookedUp;
        private static MethodInfo _tryGetPersona;
        private static FieldInfo _computerInstanceField;
        private static FieldInfo _personaDbField;
        private static bool _warnedSignalFailure;
        private static bool _warnedLookupFailure;

        /// <summary>
        /// The computer's own TryGetPersona is tried first with the query trimmed and lower-cased;
        /// when it returns nothing, the database is scanned with the trimmed query. For example, "
        /// John Smith " is passed as "john smith", and if that fails the scan can return a persona
        /// named "John Smithers", the first whose full name contains the text in any case.
        /// </summary>
        public static Persona TryFindPersona(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return null;

            try
            {
                if (!ResolveComputerLookup())
                    return null;

                var computer = _computerInstanceField.GetValue(null);
                if (computer == null)
                    return null;

                var normalizedQuery = query.Trim().ToLowerInvariant();
                var found = _tryGetPersona.Invoke(computer, new object[] { normalizedQuery }) as Persona;
                return found ?? FindPersonaInDatabase(computer, query.Trim());
            }
            catch (Exception ex)
            {
                WarnOnce(ref _warnedLookupFailure, "[pdComp] LSPDFR police computer persona lookup unavailable: " + Unwrap(ex).Message);
                return null;
            }
        }

        /// <summary>
        /// Uses the given ped when it still exists, otherwise the persona's runtime ped, which may
        /// be null. The lookup text is the trimmed query or, when that is blank, the persona's full
        /// name; success is logged on every call.
        /// </summary>
        public static bool SignalPedLookup(Ped ped, Persona persona, string query)
        {
            if (persona == null)
                return false;

            try
            {
                if (!ResolvePedLookupEvent())
                    return false;

                var targetPed = IsLivePed(ped) ? ped : RuntimePed(persona);
                var lookupValue = string.IsNullOrWhiteSpace(query) ? persona.FullName : query.Trim();
                _invokePedLookedUp.Invoke(null, new object[] { targetPed, persona, lookupValue, false });
                Game.LogTrivial("[pdComp] Signaled LSPDFR police-computer ped lookup for " + lookupValue + ".");
                return true;
            }
            catch (Exception ex)
            {
                WarnOnce(ref _warnedSignalFailure, "[pdComp] LSPDFR police computer lookup signal unavailable: " + Unwrap(ex).Message);
                return false;
            }
        }

        /// <summary>
        /// Only a static method returning void with exactly the parameters Ped, Persona, string and
        /// bool is accepted, both on the named type and during the scan.
        /// </summary>
        private static bool ResolvePedLookupEvent()
        {
            if (_invokePedLookedUp != null)
                return true;

            var eventHub = LspdfrAssembly().GetType(EventHubTypeName, false);
            if (eventHub == null)
            {
                eventHub = SafeTypes().FirstOrDefault(t =>
                    Method(t, "InvokePedLookedUpEvent", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                           typeof(void), typeof(Ped), typeof(Persona), typeof(string), typeof(bool)) != null);
            }

            _invokePedLookedUp = Method(eventHub, "InvokePedLookedUpEvent",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                typeof(void), typeof(Ped), typeof(Persona), typeof(string), typeof(bool));

            if (_invokePedLookedUp != null)
                return true;

            WarnOnce(ref _warnedSignalFailure, "[pdComp] LSPDFR police computer lookup signal unavailable: event method not found.");
            return false;
        }

        /// <summary>
        /// All three members must resolve before lookups run. The scan accepts a type with an
        /// instance TryGetPersona(string) returning Persona and a static field of its own type,
        /// which supplies the instance. The database field is taken by name, or else the first
        /// instance field usable as an IEnumerable&lt;Persona&gt;.
        /// </summary>
        private static bool ResolveComputerLookup()
        {
            if (_tryGetPersona != null && _computerInstanceField != null && _personaDbField != null)
                return true;

            var computerType = LspdfrAssembly().GetType(ComputerTypeName, false);
            if (computerType == null)
            {
                computerType = SafeTypes().FirstOrDefault(t =>
                    Method(t, "TryGetPersona", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                           typeof(Persona), typeof(string)) != null
                    && t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Any(f => f.FieldType == t));
            }

            _tryGetPersona = Method(computerType, "TryGetPersona",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                typeof(Persona), typeof(string));
            _computerInstanceField = computerType?.GetField(ComputerInstanceFieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                ?? computerType?.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(f => f.FieldType == computerType);
            _personaDbField = computerType?.GetField("personaDB", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? computerType?.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(f => typeof(IEnumerable<Persona>).IsAssignableFrom(f.FieldType));

            if (_tryGetPersona != null && _computerInstanceField != null && _personaDbField != null)
                return true;

            WarnOnce(ref _warnedLookupFailure, "[pdComp] LSPDFR police computer persona lookup unavailable: database method not found.");
            return false;
        }

        /// <summary>
        /// Scans linearly in the collection's own order, skipping entries that are not Persona or
        /// have no full name.
        /// </summary>
        private static Persona FindPersonaInDatabase(object computer, string query)
        {
            if (computer == null || _personaDbField == null || string.IsNullOrWhiteSpace(query))
                return null;

            var database = _personaDbField.GetValue(computer) as IEnumerable;
            if (database == null)
                return null;

            foreach (var item in database)
            {
                if (item is Persona persona
                    && !string.IsNullOrWhiteSpace(persona.FullName)
                    && persona.FullName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    return persona;
            }

            return null;
        }

        /// <summary>
        /// Parameter types must match exactly and the return type must be equal, not merely
        /// assignable. A null type yields null, so callers can chain without checks.
        /// </summary>
        private static MethodInfo Method(Type type, string name, BindingFlags flags, Type returnType, params Type[] parameters)
        {
            if (type == null)
                return null;

            var method = type.GetMethod(name, flags, null, parameters, null);
            if (method == null || method.ReturnType != returnType)
                return null;
            return method;
        }

        /// <summary>
        /// When some types fail to load, the ones that did load are still returned; any other error
        /// yields an empty array, so scans find nothing.
        /// </summary>
        private static Type[] SafeTypes()
        {
            try { return LspdfrAssembly().GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null).ToArray(); }
            catch { return new Type[0]; }
        }

        private static Assembly LspdfrAssembly()
        {
            return typeof(Functions).Assembly;
        }

        /// <summary>
        /// Reads RuntimeInfo's Ped property by reflection, public or not; a missing property, a
        /// dead ped or any exception gives null.
        /// </summary>
        private static Ped RuntimePed(Persona persona)
        {
            try
            {
                var runtimeInfo = persona?.RuntimeInfo;
                var pedProperty = runtimeInfo?.GetType().GetProperty("Ped", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var ped = pedProperty?.GetValue(runtimeInfo, null) as Ped;
                return IsLivePed(ped) ? ped : null;
            }
            catch
            {
                return null;
            }
        }

        private static bool IsLivePed(Ped ped)
        {
            try { return ped != null && ped.Exists(); }
            catch { return false; }
        }

        /// <summary>
        /// Reflection's Invoke wraps errors thrown by the target in TargetInvocationException, so
        /// the inner exception carries the useful message.
        /// </summary>
        private static Exception Unwrap(Exception ex)
        {
            var invocation = ex as TargetInvocationException;
            return invocation?.InnerException ?? ex;
        }

        /// <summary>
        /// The flag is passed by reference, so the caller's static field is set and later calls
        /// stay silent.
        /// </summary>
        private static void WarnOnce(ref bool warned, string message)
        {
            if (warned)
                return;
            warned = true;
            Game.LogTrivial(message);
        }
    }
}
