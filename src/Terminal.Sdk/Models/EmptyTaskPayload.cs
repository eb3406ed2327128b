/*
 * Payload type for tasks whose messages carry no data.
 */
namespace Terminal.Sdk.Models;

public class EmptyTaskPayload
{
}
