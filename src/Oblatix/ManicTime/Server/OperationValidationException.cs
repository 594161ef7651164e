/*
 * Exception type that carries only a message, like NotFoundException.
 */
namespace Oblatix.ManicTime.Server;

public class OperationValidationException(string message) : Exception(message);
