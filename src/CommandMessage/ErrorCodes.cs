namespace PosInterface.CommandMessage
{
    /// <summary>
    /// Response codes that the terminal sends in field 1 of its reply. Below 100 they are the
    /// ISO 8583 response codes; from 901 on they are the terminal's own.
    /// </summary>
    enum ErrorCodes
    {
        Accepted = 0,
        InvaildMerchant = 3,
        Error = 6,
        InvaildCommand = 12,
        InvaildCard = 14,
        Cancelled = 17,
        InsufficientCredit = 51,
        InvaildCardAccount = 55,
        ExceededTransactionLimit = 61,
        TimeOut = 68,
        SwithIssuerUnavailable = 91,
        PosGetsNoResponseFromSwitch = 901,
        ErrorConnectingToSwitch = 902,
        ErrorPosResponse = 903,
        ErrorRecipt = 904,
        ErrorParseRequest = 905,
        ClientCancelledBillPayment = 906,
        MissingPosRequirements = 907,
        ErrorCanelTransaction = 908
    }
}
