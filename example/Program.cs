// Plays the desktop program's part: creates KBpAsins as COM would, logs in and calls each job.
// Usage: dotnet run --project example -- <host> <port> <user> <password>
using System;
using System.Runtime.InteropServices;
using KBpAsinsBD;

// Recursively renders object arrays as bracketed lists, so new object[] { 1, new object[] { "a" }
// } prints as [1, [a]]; any other value goes through Convert.ToString.
static string Show(object value) =>
    value is object[] items ? "[" + string.Join(", ", Array.ConvertAll(items, Show)) + "]" : Convert.ToString(value);

// The using declaration disposes the instance when the program ends, including the early return
// after a failed login.
using var server = new KBpAsins();
try
{
    server.Set_Appserver(args[0], args[1]);
    int result = server.ProgramLogin(new object[] { args[2], args[3] }, out object login, out string error);
    Console.WriteLine($"ProgramLogin: {result} {Show(login)} {error}");
    // A refusal returns a nonzero result, but the tests expect a login that cannot reach the
    // server to return 0 with only error text, so both are checked.
    if (result != 0 || !string.IsNullOrEmpty(error))
        return;

    // The tests show DBNull as Params reaching the server as a one-element array holding an empty
    // string.
    object owner = null, noParams = DBNull.Value;
    server.AS_ApplyUpdates("CLIENTES", new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, 0, out int errors, ref owner);
    object rows = server.AS_GetRecords("CLIENTES", 0, out int count, 0, null, ref noParams, ref owner);
    Console.WriteLine($"AS_GetRecords: {count} {Show(rows)}");
    Console.WriteLine($"AS_GetProviderNames: {Show(server.AS_GetProviderNames())}");
    server.EjecutarSQL(new object[] { "SELECT 1" }, out object sql, out error);
    Console.WriteLine($"EjecutarSQL: {Show(sql)} {error}");
    Console.WriteLine($"Generic: {server.Generic(new object[] { "a", "b" }, out object generic)} {Show(generic)}");
    Console.WriteLine($"BuscarFechaServidor: {server.BuscarFechaServidor()}");
    server.ActualizarSalidas("PRG01");
    server.BuscarPathProgramaArreglo(new object[] { "PRG01" }, "", "A", args[2], out object path);
    Console.WriteLine($"BuscarPathProgramaArreglo: {Show(path)}");
    Console.WriteLine($"GenerarRMT: {server.GenerarRMT(new object[] { "RMT", 2026 })}");
    server.AsignaEmpresa(new object[] { "EMP01" });
}
catch (COMException ex)
{
    Console.WriteLine("COMException: " + ex.Message);
}
