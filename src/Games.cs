using System.Collections.Generic;

namespace Gold_Manager
{
    //Запущенные клиенты игры, которые читает GM.Pulse
    public static class Games
    {
        public static List<Game> GamesList = new List<Game>();
    }
}
