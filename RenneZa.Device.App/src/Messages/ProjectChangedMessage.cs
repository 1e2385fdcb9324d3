/*
 * A messenger message whose value is a project model or null.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Messages;

public class ProjectChangedMessage(ProjectModel? project) : ValueChangedMessage<ProjectModel?>(project);
