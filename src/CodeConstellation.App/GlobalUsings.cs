global using CodeConstellation.App.Commands;
global using CodeConstellation.App.Features.Graph;
global using CodeConstellation.App.State;
global using CodeConstellation.App.Components.Navigation;
