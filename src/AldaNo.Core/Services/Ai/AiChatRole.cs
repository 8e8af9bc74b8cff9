/*
 * Tells the two parties of an AI chat apart, user and assistant.
 */
namespace AldaNo.Core.Services.Ai;

public enum AiChatRole
{
    User,
    Assistant
}
