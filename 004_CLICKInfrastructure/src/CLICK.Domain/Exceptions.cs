namespace CLICK.Domain;

/// <summary>Erreur que l'utilisateur doit corriger : le message lui est montré tel quel.</summary>
public class BusinessException(string message) : Exception(message);

/// <summary>Action refusée faute du droit nécessaire.</summary>
public class PermissionDeniedException(string message) : BusinessException(message);
