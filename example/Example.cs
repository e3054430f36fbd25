// Does a COM client's part: Example.exe <host> <port> <user> <password>
using KNmIcoxyBD;
using System;

class Example
{
    static void Main(string[] args)
    {
        using (KNmIcoxy app = new KNmIcoxy())
        {
            // Must come before ProgramLogin: args[0] is the host and args[1] the port, both passed
            // as strings.
            app.Set_Appserver(args[0], args[1]);
            object dataOut;
            string error;
            int login = app.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error);
            Console.WriteLine("ProgramLogin: " + login + " " + error);
            // Any nonzero result ends the program, since the calls below need a logged-in session.
            if (login != 0)
                return;

            app.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS clientes (codigo, nombre)" }, out dataOut, out error);
            app.EjecutarSQL(new object[] { "INSERT INTO clientes VALUES (@p1, @p2)", 1, "Ana" }, out dataOut, out error);
            int errors;
            object ownerData = null;
            // Each inner array is one row to insert into clientes. errors receives the count of
            // refused rows, and ownerData starts null and is passed by reference to both AS_
            // calls.
            app.AS_ApplyUpdates("clientes", new object[] { new object[] { 2, "Luis" }, new object[] { 3, "Marta" } }, -1, out errors, ref ownerData);

            int recsOut;
            object parameters = DBNull.Value;
            // An empty command text reads the whole table named by the first argument, and each
            // row arrives as an object[].
            foreach (object[] row in (object[])app.AS_GetRecords("clientes", -1, out recsOut, 0, "", ref parameters, ref ownerData))
                Console.WriteLine(string.Join(" | ", row));
            Console.WriteLine("Fecha del servidor: " + app.BuscarFechaServidor());
        }
    }
}
