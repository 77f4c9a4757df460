namespace Canevas.Core;

/// <summary>
/// Ce qui est réellement arrivé à une requête HTTP. On ne retente jamais au
/// hasard: selon qu'une réponse HTTP a été reçue ou non, l'opération peut déjà
/// avoir été exécutée côté serveur (voir le commentaire de RetryPolicy).
/// </summary>
public enum RequestOutcome
{
    /// <summary>Une réponse HTTP a bien été reçue (quel que soit son code).</summary>
    Response,

    /// <summary>Échec de connexion: le serveur n'a jamais vu la requête.
    /// C'est le seul cas où réessayer un envoi n'a jamais d'effet.</summary>
    ConnectFailed,

    /// <summary>Connexion établie mais coupée avant la réponse: le serveur a pu
    /// (ou non) exécuter la requête avant de mourir.</summary>
    ConnectionLost,

    /// <summary>Délai dépassé alors que la connexion était établie.</summary>
    TimedOut,

    /// <summary>Toute autre erreur (TLS, DNS, etc.) sans information exploitable.</summary>
    OtherFailure,
}

/// <summary>
/// La politique de reprise des clients HTTP du serveur. Logique pure, sans
/// dépendance réseau: ShouldRetry décide s'il faut retenter après une tentative.
/// Le compteur attemptsMade est le nombre de tentatives déjà faites (1 au minimum).
///
/// Règles de sûreté:
/// - ConnectFailed est toujours sûr: la requête n'a pas quitté cet appareil;
/// - ConnectionLost/TimedOut signifient « la réponse a été perdue » — le serveur
///   a pu exécuter la requête: seules les méthodes idempotentes (GET, PUT, HEAD)
///   sont alors rejouées;
/// - une réponse 502 ou 503 est rejouée; une réponse 504 seulement pour une
///   méthode idempotente.
/// </summary>
public static class RetryPolicy
{
    /// <summary>
    /// One delay for each retry: five retries, so six attempts at most.
    /// </summary>
    public static readonly double[] DelaysSeconds = { 1, 2, 4, 8, 15 };
    /// <summary>
    /// The budget counts time already spent plus the next delay; 44 s spent plus a 1 s wait is
    /// still allowed, 44 s plus 2 s is not.
    /// </summary>
    public const double MaxTotalSeconds = 45;

    /// <summary>
    /// This follows from DelaysSeconds, so lengthening that array also raises the attempt cap.
    /// </summary>
    public static int MaxAttempts => DelaysSeconds.Length + 1;

    /// <summary>
    /// A null method counts as non-idempotent, so it is retried only after ConnectFailed or a
    /// 502/503.
    /// </summary>
    public static bool IsIdempotent(string method) =>
        method != null && (method.Equals("GET", System.StringComparison.OrdinalIgnoreCase)
            || method.Equals("PUT", System.StringComparison.OrdinalIgnoreCase)
            || method.Equals("HEAD", System.StringComparison.OrdinalIgnoreCase));

    public static bool ShouldRetry(string method, RequestOutcome outcome,
        long statusCode, int attemptsMade, double elapsedSeconds = 0)
    {
        // The caps are checked before the outcome, so even a ConnectFailed stops once the limit is
        // hit.
        if (attemptsMade >= MaxAttempts) return false;
        if (elapsedSeconds + DelayBeforeNextAttempt(attemptsMade) > MaxTotalSeconds) return false;

        switch (outcome)
        {
            case RequestOutcome.ConnectFailed:
                return true;
            case RequestOutcome.ConnectionLost:
            case RequestOutcome.TimedOut:
                return IsIdempotent(method);
            case RequestOutcome.Response:
                // These codes are retried for every method; 504 is held back because the server
                // may have run the request.
                if (statusCode == 502 || statusCode == 503) return true;
                if (statusCode == 504) return IsIdempotent(method);
                return false;
            // OtherFailure and any unknown outcome are never retried.
            default:
                return false;
        }
    }

    /// <summary>Délai (en secondes) avant la tentative suivante. 1, 2, 4, 8, 15.</summary>
    public static double DelayBeforeNextAttempt(int attemptsMade) =>
        DelaysSeconds[System.Math.Clamp(attemptsMade - 1, 0, DelaysSeconds.Length - 1)];
}
