/*
 * Returns UI strings for one of four languages, chosen by the language code given at construction.
 * GetString looks the code up in an outer switch and then the key in an inner switch for that
 * language. English doubles as the fallback for any code not listed. A key the chosen table lacks
 * comes back unchanged, so a missing translation shows its key instead of failing.
 */
namespace Fluids.BusinessLogic
{
    public class ResourceLoader
    {
        /// <summary>
        /// Stored once and never changed, so every lookup on this instance uses the same table.
        /// </summary>
        private readonly string m_lang;

        /// <summary>
        /// Codes are matched exactly and case-sensitively. For example, "EN-US" or "pt_BR" match no
        /// label and fall through to the English table.
        /// </summary>
        public ResourceLoader(string lang)
        {
            m_lang = lang;
        }

        public string Language
        {
            get { return m_lang; }
        }

        /// <summary>
        /// Returns the translation for key, or key itself when the selected table has no entry.
        /// Some values carry composite format items such as {0} and {1} for a caller to fill with
        /// string.Format. Some carry \n breaks that a multi-line display can split on.
        /// </summary>
        public string GetString(string key)
        {
            switch (m_lang)
            {
                // default shares the English block, so a null code, an empty code or an unknown
                // code such as "de" all get English text.
                default:
                case "en-us":
                case "en":
                    // A key missing from this inner switch breaks out instead of returning, which
                    // reaches the final return key.
                    switch (key)
                    {
                        // Locale gives the canonical code for the table, so "en" and unknown codes
                        // both report "en-us".
                        case "Locale": return "en-us";
                        case "AppName" : return "Colours of Magic";
                        // Contains {0}, so formatting it needs at least one argument.
                        case "NotEnough" : return "You don't have enough amulets to buy {0}.";
                        // Uses {1}, not {0}, so string.Format needs at least two arguments here or
                        // it throws FormatException.
                        case "PurchaseQuestion" : return "Proceed with {1} purchase?";
                        case "PurchaseError" : return "Purchase Error";
                        case "ConfirmPurchase" : return "Confirm Purchase";
                        // The \n splits this into two lines. A GameDialog given this text drops
                        // empty pieces and lays out each remaining piece as its own row.
                        case "AlreadyHave" : return "You already have\n'{0}' purchase!";
                        case "PurchasesNotAvailable" : return "Purchases are not available on this platform!";
                        case "Reward" : return "Reward";
                        case "Home" : return "Home";
                        case "Restart" : return "Restart";
                        case "Sound" : return "Sound";
                        case "Resume" : return "Resume";
                        case "Skip" : return "Skip level";
                        case "Next" : return "Next level";
                        case "Play" : return "Play";
                        // Ends with a space, so text appended after it stays separated.
                        case "Time" : return "Time elapsed: ";
                        // Starts with ". ", so it reads as the continuation of a preceding
                        // sentence rather than as a sentence on its own.
                        case "Highscore" : return ". Highscore!";
                        case "NoAmuletsQuestion" : return "Buy more crystals at the market?";
                        case "OpenStage" : return "Open location";
                        // Three lines. In a GameDialog with no image they sit at y 290, 355 and
                        // 420.
                        case "OpenStageText" : return "To open this location and\nlearn from this master\n you need 20 crystal";
                        case "OpenStageQuestion" : return "Spend 20 crystals?";
                        case "SkipLevel" : return "Skip level";
                        case "SkipLevelText" : return "To skip this level\nyou need 5 crystals";
                        case "SkipLevelQuestion" : return "Spend 5 crystals?";
                        case "RestorePurchases" : return "Restore purchases";
                        case "Restore" : return "Restore purchases";
                        // Four \n-separated lines, the most of any text in this table. In a
                        // GameDialog the last row sits at 290 + 3*65 = 485.
                        case "RestoreText" : return "This options allows you to\nrestore your old\npurchases after game\nre-install.";
                        case "RestoreQuestion" : return "Restore purchases?";
                        case "Reset" : return "Reset";
                        case "ResetText" : return "Resetting this game will\nwipe all your level progress,\nupgrades and amulets.";
                        case "ResetQuestion" : return "Do you want to proceed?";
                    }
                    // Reached only when the key is not in the English table.
                    break;
                // All three Portuguese codes share one table, which reports "pt-br" as its Locale.
                case "pt-br":
                case "pt-pt":
                case "pt" :
                    switch (key)
                    {
                        case "Locale": return "pt-br";
                        case "AppName": return "Cores da Magia";
                        case "NotEnough": return "Você não tem amuletos suficientes para comprar {0}.";
                        case "PurchaseQuestion": return "Proceder com a compra?";
                        case "PurchaseError": return "Erro na compra";
                        case "ConfirmPurchase": return "Confirmar Compra";
                        case "AlreadyHave": return "Voce ja fez essa\n'{0}' compra!";
                        case "PurchasesNotAvailable": return "Compras nao disponiveis!";
                        case "Reward": return "Recompensa";
                        case "Home": return "Home";
                        case "Restart": return "Reiniciar";
                        case "Sound": return "Som";
                        case "Resume": return "Retornar";
                        case "Skip": return "Pular Nivel";
                        case "Next": return "Proximo Nivel";
                        case "Play": return "Jogar";
                        case "Time": return "Tempo: ";
                        case "Highscore": return ". Pontuacao!";
                        case "NoAmuletsQuestion": return "Comprar mais cristais?";
                        case "OpenStage": return "Abrir Nivel";
                        case "OpenStageText": return "Para abrir este local e\naprender com esse mestre\n voce precisa de 20 cristais";
                        case "OpenStageQuestion": return "Usar 20 cristais?";
                        case "SkipLevel": return "Pular Nivel";
                        case "SkipLevelText": return "Para pular este nivel\nvoce precisa de 5 cristais";
                        case "SkipLevelQuestion": return "Usar 5 cristais?";
                        case "RestorePurchases": return "Restaurar compras";
                        case "Restore": return "Restaurar compras";
                        case "RestoreText": return "Estas opcoes irao lhe ajudar a\nrestaurar compras\nantigas apos reinstalar\no jogo.";
                        case "RestoreQuestion": return "Restaurar compras?";
                        case "Reset": return "Resetar";
                        case "ResetText": return "Resetar o jogo ira\napagar seu progresso,\nupgrades e amuletos.";
                        case "ResetQuestion": return "Deseja continuar?";
                    }
                    // An unmatched Portuguese key also falls through to return key; the other
                    // tables are not consulted.
                    break;
                // Russian table. Like the others, it reports its full code for Locale even when
                // built with "ru".
                case "ru-ru":
                case "ru":
                    switch (key)
                    {
                        case "Locale": return "ru-ru";
                        case "AppName": return "Цвета Магии";
                        case "NotEnough": return  "Не достаточно амулетов для покупки {0}.";
                        case "PurchaseQuestion": return "Выполнить покупку за {1}?";
                        case "PurchaseError" : return "Покупка не возможна";
                        case "ConfirmPurchase": return "Подтвердите покупку";
                        case "AlreadyHave": return "У вас уже есть покупка\n'{0}'";
                        case "PurchasesNotAvailable": return "Покупки недоступны на этой платформе!";
                        // Key order here differs from the English table, but that only affects
                        // readability, since a switch matches by value.
                        case "Time": return "Время: ";
                        case "Highscore": return ". Новый рекорд!";
                        case "Reward": return "Награда";
                        case "Home": return "Домой";
                        case "Restart": return "Перезапуск";
                        case "Sound": return "Звук";
                        case "Resume": return "Продолжить";
                        case "Skip": return "Пропустить уровень";
                        case "Next": return "Дальше";
                        case "Play": return "Играть";
                        case "NoAmuletsQuestion": return "Перейти в магазин?";
                        case "OpenStage": return "Открыть локацию";
                        case "OpenStageText": return "Чтобы обучаться у этого мага\nвам надо заплатить\n20 кристалов.";
                        case "OpenStageQuestion": return "Потратить 20 кристалов?";
                        case "SkipLevel": return "Пропустить уровень";
                        case "SkipLevelText": return "Чтобы пропустить уровень\nвам надо заплатить\n5 кристалов";
                        case "SkipLevelQuestion": return "Потратить 5 кристалов?";
                        case "RestorePurchases": return "Восстановить покупки";
                        case "Restore": return "Восстановление";
                        case "RestoreText": return "Эта опция позволяет\nвосстановить ваши покупки\nпосле переустановки игры";
                        case "RestoreQuestion": return "Продолжить?";
                        case "Reset": return "Сброс";
                        case "ResetText": return "Сброс игры обнулит\nвесь прогресс уровней,\nулучшения и амулеты.";
                        case "ResetQuestion": return "Выполнить сброс?";

                    }
                    break;
                // Ukrainian table, selected by "uk-ua" or "uk".
                case "uk-ua":
                case "uk" :
                    switch (key)
                    {
                        case "Locale": return "uk-ua"; 
                        case "AppName": return "Кольори Магії";
                        case "NotEnough": return "Недостатньо амулетів для придбання {0}.";
                        // Like the English and Russian entries, this one uses only {1}.
                        case "PurchaseQuestion": return "Придбати за {1}?";
                        case "PurchaseError": return "Придбання не можливо";
                        case "ConfirmPurchase": return "Підтвердіть придбання";
                        case "AlreadyHave": return "У вас вже є покупка\n'{0}'";
                        case "PurchasesNotAvailable": return "Придбання недоступні на цій платформі!";
                        case "Time": return "Час: ";
                        case "Highscore" : return ". Новий рекорд!";
                        case "Reward": return "Приз";
                        case "Home": return "Додому";
                        case "Restart": return "Ще раз";
                        case "Sound": return "Звук";
                        case "Resume": return "Продовжити";
                        case "Skip": return "Пропустити рівень";
                        case "Next": return "Далі";
                        case "Play": return "Грати";
                        case "NoAmuletsQuestion": return "Перейти до магазину?";
                        case "OpenStage" : return "Відкрити локацію";
                        case "OpenStageText" : return "Задля навчання у цього мага\nвам треба заплатити\n20 кристалів.";
                        case "OpenStageQuestion" : return "Витратити 20 кристалів?";
                        case "SkipLevel" : return "Пропустити рівень";
                        case "SkipLevelText" : return "Щоб пропустити рівень\nвам треба заплатити\n5 кристалів";
                        case "SkipLevelQuestion" : return "Витратити 5 кристалів?";
                        case "RestorePurchases" : return "Відновити придбання";
                        case "Restore" : return "Відновлення";
                        case "RestoreText" : return "Ця опція дозволяе\nвідновити ваші придбання\nпосля перевстановлення гри";
                        case "RestoreQuestion" : return "Продвжити?";
                        case "Reset" : return "Скидання";
                        case "ResetText" : return "Скидання гри обнулить\nвесь прогрес рівней,\nполіпшень та амулети.";
                        case "ResetQuestion" : return "Виконати скидання?";
                    }
                    // As in the other tables, a key with no case breaks out to the shared return
                    // below.
                    break;
            }
            // Reached for every key absent from the selected table. It throws no exception and
            // does not fall back to another language.
            return key;
        }
    }
}
