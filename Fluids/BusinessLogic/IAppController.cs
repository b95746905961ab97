/*
 * Defines the screen ids, transition animations and contracts through which a screen asks the app
 * controller to switch screens, optionally passing a param, and to reach the shared player,
 * content and preferences. Start equals Main and StageMap equals Back, so a switch cannot list
 * both names of a pair.
 */
using Fluids.Content;

namespace Fluids.BusinessLogic
{
	public enum ApplicationScreen
	{
		Main = 1,
		Game = 2,
		Market = 3,
		StageSelect = 4,
		LevelSelect = 5,
		Comics = 6,
		Credits = 7,
		Upgrades = 8,
		Settings = 9,
		Back = 10,
		// Leaving the market only slides it away and reveals the screen beneath.
		StageMap = Back,
		Start = Main
	}

	public enum ScreenAnimation
	{
		None,
		Fade,
		Left,
		Right,
		Top,
		Bottom
	}
	
	public interface IAppScreen
	{
		void Remove(ScreenAnimation animation);

		void Appear(ScreenAnimation animation);
	}

	public interface IAppController
	{
		void SwitchScreen(IAppScreen source, ApplicationScreen targetId, bool back, object param);
		
		void SwitchScreen(IAppScreen source, ApplicationScreen targetId, bool back);
		
		void LoadPreferences();
		
		void SavePreferences(bool full);
		
		PlayerBase Player { get; }
		
		Fluids.Content.ContentManager ContentManager { get; }
		
		ResourceLoader ResourceLoader { get; }
		
		IAppScreen CurrentScreen { get; }
	}
}
