namespace CysaVik
{
    /// <summary>
    /// Holds no code. It only documents the values of DatabaseHandler.Error.
    /// </summary>
    internal class Errors
    {
        /*
         * Error codes:
         * 22 - Prisijungęs prie DB, bet klaida įvykusi rašant į ją.

         * 26 - Nepavyko prisijungti prie SQL serverio.
         * 27 - Nepavyko nustatyti ar reikiama DB egzistuoja.
         * 28 - Nepavyko sukurti reikiamos DB.
         * 29 - Nepavyko sukurti reikiamos DB lentelės.
         * 30 - Nepavyko nustatyti ar reikiama DB lentelė egzistuoja
         * 
         * 31 - Nėra 'SQL Server' adreso
         * 32 - Nėra 'SQL Server' vartotojo vardo
         * 33 - Nėra 'SQL Server' slaptažodžio

         * 34 - Bendra klaida siunčiant duomenis į SQL
         */
    }
}
