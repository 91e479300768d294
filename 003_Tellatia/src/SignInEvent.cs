namespace Tellatia
{
    /// <summary>Something a sign-in flow reports back to the account: a token, a wait, a failure or a sign-out.</summary>
    public readonly struct SignInEvent
    {
        public readonly SignInEventKind Kind;
        public readonly string Token;
        public readonly TellatiaAccount.Problem Problem;
        public readonly string Detail;

        public SignInEvent(SignInEventKind kind, string token = "",
            TellatiaAccount.Problem problem = TellatiaAccount.Problem.None, string detail = "")
        {
            Kind = kind;
            // Null token and detail become empty strings, so readers can check Length without null
            // checks.
            Token = token ?? "";
            Problem = problem;
            Detail = detail ?? "";
        }

        public override string ToString()
        {
            return Kind.ToString()
                   + (Problem != TellatiaAccount.Problem.None ? " " + Problem : "")
                   + (Detail.Length > 0 ? ": " + Detail : "");
        }
    }
}
